/*
 * Exercises capture the flag, the match timer with its tie-breaks, and power-ups through the same
 * harness. Settings passed to Game fix unlock time, control time or match length before the arena
 * loads. Agents are placed on flags, zones and mushrooms by hand, and time is run forward between
 * assertions. The two helpers at the end read a team's first portrait image and use reflection to
 * fetch a named sprite from CharacterFrame's private reactionSprites array, so portrait faces can
 * be compared.
 */
using System.Linq;
using AIGame.Core;
using AIGame.Core.Enums;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AIGame.Tests
{
    // Capture the flag, the match timer and the power-ups.
    public class ObjectiveTests
    {
        static bool InZone(Flag flag, FlagZone[] zones) =>
            zones.Any(z => Vector3.Distance(z.transform.position, flag.transform.position) < 0.01f);

        [Fact]
        public void ARivalTakesTheFlagAndScoresForItsOwnTeamInItsOwnZone()
        {
            // UnlockTime 1 brings the flags in after one second, and ControlTime 100 keeps the
            // control point from ending the match mid-test.
            using var game = new Game(("UnlockTime", 1f), ("ControlTime", 100f));
            var (red, _) = game.Duel();
            var arena = game.Arena;
            Assert.False(arena.BlueFlag.gameObject.activeSelf);
            Game.Run(1.1f);
            Assert.True(arena.BlueFlag.gameObject.activeSelf);
            Assert.True(InZone(arena.BlueFlag, arena.BlueZones));
            Assert.True(InZone(arena.RedFlag, arena.RedZones));
            // While the blue flag is on base red gets no position for it; once red carries it, or
            // it lies dropped, the call returns the flag's position.
            Assert.Null(arena.CaptureTheFlag.GetDiscoverableEnemyFlagPosition(red));

            Game.Place(red, arena.BlueFlag.transform.position, Vector3.forward);
            // Taking the flag isn't instant: after 4 s on the spot red still has nothing, after 6
            // s it holds the flag under its own transform and red's first portrait shows the Flag
            // face.
            Game.Run(4f);
            Assert.False(red.Carrier.HasFlag);
            Game.Run(2f);
            Assert.True(red.Carrier.HasFlag);
            Assert.True(arena.BlueFlag.transform.IsChildOf(red.transform));
            Assert.Equal(arena.BlueFlag.transform.position, arena.CaptureTheFlag.GetDiscoverableEnemyFlagPosition(red));
            Assert.Equal(Sprite(arena, "Flag"), Portrait(arena.RedPortraits).sprite);

            // Carrying the blue flag to red's own flag scores one red capture within 0.1 s, sends
            // the blue flag back to a blue zone and adds the capture bonus: with ControlTime 100
            // the bonus of 10 shows as 10.0%.
            Game.Place(red, arena.RedFlag.transform.position, Vector3.forward);
            Game.Run(0.1f);
            Assert.False(red.Carrier.HasFlag);
            Assert.Null(arena.BlueFlag.transform.parent);
            Assert.True(InZone(arena.BlueFlag, arena.BlueZones));
            Assert.Equal(1, game.Manager.FlagCaptureCounts[Team.Red]);
            Assert.Equal(0, game.Manager.FlagCaptureCounts[Team.Blue]);
            Assert.Equal("1", arena.RedCaptures.text);
            Assert.Equal(10f, arena.ControlPoint.captureProgress[Team.Red], 3);
            Assert.Equal("10.0%", arena.CpReferences.Txt_progress_red.text);
        }

        [Fact]
        public void AKnockedOutCarrierDropsTheFlagAndItsOwnerReturnsIt()
        {
            using var game = new Game(("UnlockTime", 1f));
            var (red, blue) = game.Duel();
            var arena = game.Arena;
            Game.Run(1.1f);
            Vector3 home = arena.BlueFlag.transform.position;
            Game.Place(red, home + new Vector3(0, 0, -10), Vector3.forward);
            Game.Place(blue, new Vector3(0, 0, 30), Vector3.forward);
            Game.Place(red, home, Vector3.back);
            Game.Run(6f);
            Assert.True(red.Carrier.HasFlag);
            Game.Place(red, home + new Vector3(-10, 0, 0), Vector3.back);

            // Blue's ball knocks red out, which takes the flag off it at once; a second later the
            // flag lies free, Dropped, within 0.1 m of the ground.
            game.HitWithBall(red, blue);
            Assert.False(red.IsAlive);
            Assert.False(red.Carrier.HasFlag);
            Game.Run(1f);
            Assert.Null(arena.BlueFlag.transform.parent);
            Assert.Equal(Flag.FlagStatus.Dropped, arena.BlueFlag.CurrentStatus);
            Assert.InRange(arena.BlueFlag.transform.position.y, 0f, 0.1f);
            Assert.Equal(arena.BlueFlag.transform.position, arena.CaptureTheFlag.GetDiscoverableEnemyFlagPosition(red));

            // The owner standing on its dropped flag for six seconds returns it to the exact home
            // position, OnBase again.
            Game.Place(blue, arena.BlueFlag.transform.position, Vector3.forward);
            Game.Run(6f);
            Assert.Equal(Flag.FlagStatus.OnBase, arena.BlueFlag.CurrentStatus);
            Assert.Equal(home, arena.BlueFlag.transform.position);
        }

        [Fact]
        public void ACarrierWaitingInItsZoneScoresWhenItsOwnFlagIsReturnedAndTheZoneGoesOnScoring()
        {
            using var game = new Game(("UnlockTime", 1f), ("ControlTime", 100f));
            game.Start("Puppet", "Puppet", 2);
            var arena = game.Arena;
            var red = game.Team<PuppetAI>(Team.Red);
            var blue = game.Team<PuppetAI>(Team.Blue);
            // The second blue agent is parked at z = 45, leaving only blue[0] to deal with the
            // flags.
            Game.Place(blue[1], new Vector3(0, 0, 45), Vector3.forward);
            Game.Run(1.1f);
            Vector3 redHome = arena.RedFlag.transform.position;
            Game.Place(red[0], arena.BlueFlag.transform.position, Vector3.forward);
            Game.Place(blue[0], redHome, Vector3.forward);
            Game.Run(6f);
            // Red[0] waits on its own flag's home spot with the blue flag, but blue[0] has taken
            // the red flag, so red[0] still holds the blue flag.
            Game.Place(red[0], redHome, Vector3.forward);
            Game.Place(blue[0], new Vector3(0, 0, -10), Vector3.back);
            Game.Run(0.1f);
            Assert.True(red[0].Carrier.HasFlag);

            // Red[1] knocks blue[0] out so it drops the red flag, then returns it by standing on
            // it for six seconds, and the waiting carrier scores without moving.
            game.HitWithBall(blue[0], red[1]);
            Game.Place(red[1], arena.RedFlag.transform.position, Vector3.forward);
            Game.Run(6f);
            Assert.Equal(redHome, arena.RedFlag.transform.position);
            Assert.False(red[0].Carrier.HasFlag);
            Assert.Equal(1, game.Manager.FlagCaptureCounts[Team.Red]);

            // The same carrier takes the blue flag again and scores a second time on the same
            // spot.
            Game.Place(red[0], arena.BlueFlag.transform.position, Vector3.forward);
            Game.Run(6f);
            Game.Place(red[0], redHome, Vector3.forward);
            Game.Run(0.1f);
            Assert.Equal(2, game.Manager.FlagCaptureCounts[Team.Red]);
        }

        [Fact]
        public void AFlagTouchingTheKillVolumeGoesHome()
        {
            using var game = new Game(("UnlockTime", 1f));
            game.Start("NONE", "NONE", 1);
            Game.Run(1.1f);
            var flag = game.Arena.RedFlag;
            Vector3 home = flag.transform.position;
            // The red flag set onto the kill volume is back at its home position 0.1 s later.
            flag.transform.position = game.Arena.Kill.transform.position;
            Game.Run(0.1f);
            Assert.Equal(home, flag.transform.position);
        }

        [Fact]
        public void TheTimerCountsDownRedInTheLastMinuteThenATieGoesToSuddenDeathAndTheNextKnockoutWins()
        {
            // With MatchTimeLimit 64, about 2 s after the start the timer shows 61 whole seconds
            // as 01:01 in white; at about 4.5 s, 59 remain and the text turns red.
            using var game = new Game(("UnlockTime", 500f), ("MatchTimeLimit", 64f));
            var (red, blue) = game.Duel();
            var arena = game.Arena;
            Game.Run(2f);
            Assert.Equal("01:01", arena.Timer.text);
            Assert.Equal(Color.white, arena.Timer.color);
            Game.Run(2.5f);
            Assert.Equal("00:59", arena.Timer.text);
            Assert.Equal(Color.red, arena.Timer.color);

            // With UnlockTime 500 and no scoring, the clock runs out level, so the match carries
            // on in sudden death with the timer at 00:00 and the banner shown.
            Game.Run(60f);
            Assert.True(game.Manager.IsSuddenDeath());
            Assert.True(game.Manager.GameStarted);
            Assert.Equal("00:00", arena.Timer.text);
            Assert.True(arena.SuddenDeath.gameObject.activeSelf);
            Assert.Equal("SUDDEN DEATH!", arena.SuddenDeath.text);

            // Blue's knockout of red ends sudden death at once with blue as winning team.
            Game.Place(red, new Vector3(-10, 0, 0), Vector3.forward);
            game.HitWithBall(red, blue);
            Assert.False(game.Manager.GameStarted);
            Assert.Equal("PUPPET WINS!", arena.Winner.text);
            Assert.Equal(Team.Blue, arena.ControlPoint.WinningTeam);
        }

        /// <summary>
        /// Each row sets tallies before a 3 s match times out: red's 2 control beats blue's
        /// knockout, blue's capture beats red's two knockouts, and with captures tied 1–1 blue's
        /// three knockouts win.
        /// </summary>
        [Theory]
        [InlineData(2f, 0, 0, 0, 1, Team.Red)]   // control first
        [InlineData(0f, 0, 1, 2, 0, Team.Blue)]  // then flag captures
        [InlineData(0f, 1, 1, 0, 3, Team.Blue)]  // then knockouts
        public void AtTimeOutTheWinnerIsDecidedByControlThenCapturesThenKnockouts(
            float redControl, int redCaptures, int blueCaptures, int redKnockouts, int blueKnockouts, Team winner)
        {
            using var game = new Game(("UnlockTime", 500f), ("MatchTimeLimit", 3f));
            game.Start("NONE", "NONE", 1);
            var gm = game.Manager;
            game.Arena.ControlPoint.captureProgress[Team.Red] = redControl;
            gm.FlagCaptureCounts[Team.Red] = redCaptures;
            gm.FlagCaptureCounts[Team.Blue] = blueCaptures;
            gm.KnockoutCounts[Team.Red] = redKnockouts;
            gm.KnockoutCounts[Team.Blue] = blueKnockouts;
            Game.Run(3.1f);
            Assert.False(gm.GameStarted);
            Assert.False(gm.IsSuddenDeath());
            Assert.Equal(winner, game.Arena.ControlPoint.WinningTeam);
        }

        [Fact]
        public void FoliagePlacesMushroomsOnGreenAndAnAgentConsumesASeenOneForATimedBuff()
        {
            using var game = new Game(("UnlockTime", 500f));
            var powerUps = game.Manager.PowerUps.Values.ToList();
            // Fifty mushrooms are placed before any match starts, each with x within 25.5 m of the
            // centre.
            Assert.Equal(50, powerUps.Count);
            Assert.All(powerUps, p => Assert.InRange(p.transform.position.x, -25.5f, 25.5f));

            game.Start("Puppet", "NONE", 1);
            var ai = game.Team<PuppetAI>(Team.Red)[0];
            var mushroom = powerUps[0];
            // From 2.5 m the mushroom is seen but too far to consume and stays registered; from
            // 0.5 m the consume succeeds and removes it.
            Game.Place(ai, mushroom.transform.position + new Vector3(0, 0, -2.5f), Vector3.forward);
            Game.Run(0.6f);
            Assert.Contains("powerup+", ai.Events);
            var seen = ai.GetVisiblePowerUpsSnapshot().First(p => p.Id == mushroom.PowerUpID);
            Assert.False(ai.Consume(seen.Id));
            Assert.True(game.Manager.PowerUps.ContainsKey(seen.Id));

            Game.Place(ai, mushroom.transform.position + new Vector3(0, 0, -0.5f), Vector3.forward);
            Assert.True(ai.Consume(seen.Id));
            Assert.False(game.Manager.PowerUps.ContainsKey(seen.Id));
            Game.Run(0.1f);
            Assert.True(mushroom == null);
            // Exactly one buff applies, either Speed or the other one: the base speed of 6 doubles
            // to 12 or halves to 3, with the matching child object and portrait face, and ten
            // seconds later all return to the base.
            var buff = Assert.Single(ai.GetActiveBuffs());
            bool speed = buff.BuffName == "Speed";
            Assert.Equal(speed ? 12f : 3f, ai.NavMeshAgent.speed, 3);
            Assert.True(ai.transform.Find(buff.BuffName).gameObject.activeSelf);
            Assert.Equal(Sprite(game.Arena, speed ? "Boosted" : "Poisoned"), Portrait(game.Arena.RedPortraits).sprite);

            Game.Run(10f);
            Assert.Empty(ai.GetActiveBuffs());
            Assert.Equal(6f, ai.NavMeshAgent.speed, 3);
            Assert.False(ai.transform.Find(buff.BuffName).gameObject.activeSelf);
            Assert.Equal(Sprite(game.Arena, "Idle"), Portrait(game.Arena.RedPortraits).sprite);
        }

        [Fact]
        public void ABuffEndsAtAKnockout()
        {
            using var game = new Game(("UnlockTime", 500f));
            var (red, blue) = game.Duel();
            var mushroom = game.Manager.PowerUps.Values.First();
            Game.Place(red, mushroom.transform.position, Vector3.forward);
            Assert.True(red.Consume(mushroom.PowerUpID));
            Game.Run(0.1f);
            Assert.Single(red.GetActiveBuffs());

            // A knockout clears the active buff at once and the agent is back at speed 6.
            game.HitWithBall(red, blue);
            Assert.Empty(red.GetActiveBuffs());
            Assert.Equal(6f, red.NavMeshAgent.speed, 3);
        }

        internal static Image Portrait(Transform team) => team.GetChild(0).Find("Portrait").GetComponent<Image>();

        internal static Sprite Sprite(AIGame.Example.Arena arena, string face) =>
            Portrait(arena.RedPortraits).GetComponentInParent<CharacterFrame>() is var frame
                ? ((Sprite[])typeof(CharacterFrame).GetField("reactionSprites", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(frame))
                    .First(s => s.name == face)
                : null;
    }
}
