/*
 * Drives small matches through the Game harness: each test starts a match, places agents at chosen
 * spots with Game.Place, advances time with Game.Run and then asserts on agent events, targeting,
 * throwing and reload, the control point's state and progress, or the flags. The coordinates alone
 * show who can see whom, who stands on the point and who waits away.
 */
using System.Linq;
using AIGame.Core;
using UnityEngine;
using Xunit;

namespace AIGame.Tests
{
    // The rules that the game rests on: perception, throwing, the control point and the flags.
    public class RuleTests
    {
        [Fact]
        public void AlliesRaiseTheirOwnEventAndOnlyEnemyBallsAreDetected()
        {
            // An UnlockTime of 500 s lies far beyond the few seconds simulated here.
            using var game = new Game(("UnlockTime", 500f));
            game.Start("Puppet", "Puppet", 2);
            var red = game.Team<PuppetAI>(Team.Red);
            var blue = game.Team<PuppetAI>(Team.Blue)[0];
            // red[1] stands 10 m straight ahead of red[0] and blue 30 m ahead facing back, while
            // the second blue is moved far off to the side so it plays no part.
            Game.Place(red[0], new Vector3(-10, 0, -10), Vector3.forward);
            Game.Place(red[1], new Vector3(-10, 0, 0), Vector3.forward);
            Game.Place(blue, new Vector3(-10, 0, 20), Vector3.back);
            Game.Place(game.Team<PuppetAI>(Team.Blue)[1], new Vector3(30, 0, 30), Vector3.back);
            Game.Run(0.6f);
            Assert.Contains("ally+", red[0].Events);

            // The ball appears between the two reds and is parented to red[1]'s detectable, so it
            // counts as a red ball: the teammate must not report it but the facing blue must.
            Object.Instantiate(game.Arena.RedBall, new Vector3(-10, 3, -5), Quaternion.identity)
                .GetComponent<Ball>().Parent = red[1].MyDetectable;
            Game.Run(0.6f);
            Assert.DoesNotContain("ball", red[0].Events);
            Assert.Contains("ball", blue.Events);
        }

        [Fact]
        public void ThrowBallAtRefusesAStaleSnapshotAndReloadTimeFollowsTheStat()
        {
            using var game = new Game(("UnlockTime", 500f));
            var (red, blue) = game.Duel();
            Game.Place(red, new Vector3(0, 0, 10), Vector3.forward);
            // With blue 40 m off to the side the test expects no target at all; moved to 12 m
            // straight ahead, it is acquired.
            Game.Place(blue, new Vector3(40, 0, 20), Vector3.back);
            Game.Run(0.6f);
            red.RefreshOrAcquireTarget();
            Assert.False(red.TryGetTarget(out _));

            Game.Place(blue, new Vector3(0, 0, 22), Vector3.back);
            Game.Run(0.6f);
            red.RefreshOrAcquireTarget();
            Assert.True(red.TryGetTarget(out var target));
            // Letting 0.02 s pass makes the held target a stale snapshot, which the throw must
            // refuse without starting a throw; a snapshot refreshed in the same frame is then
            // accepted.
            Game.Run(0.02f);
            Assert.False(red.ThrowBallAt(target));
            Assert.False(red.IsThrowing);

            red.RefreshOrAcquireTarget();
            red.TryGetTarget(out target);
            Assert.True(red.ThrowBallAt(target));
            Game.Run(3f, () => !red.IsThrowing);
            Assert.True(red.IsReloading);
            // With a 2.5 s reload, 2.4 s after the throw ends is still reloading and 2.6 s is not.
            Game.Run(2.4f);
            Assert.True(red.IsReloading);   // Puppet spends 5 points: 3 - 0.5 seconds
            Game.Run(0.2f);
            Assert.False(red.IsReloading);
        }

        /// <summary>
        /// Red stands alone on the point until it holds it, while blue waits away; hands back where.
        /// </summary>
        static Vector3 RedTakesThePoint(PuppetAI red, PuppetAI blue)
        {
            // Blue waits 20 m away on the z axis; the callers rely on 6 s alone at the origin
            // ending with red in control.
            Vector3 away = new Vector3(0, 0, 20);
            Game.Place(blue, away, Vector3.forward);
            Game.Place(red, Vector3.zero, Vector3.forward);
            Game.Run(6f);
            return away;
        }

        [Fact]
        public void ARivalFlipsTheHeldPointALeavingRivalDepletesAndAContestedFinishGoesToOvertime()
        {
            using var game = new Game(("UnlockTime", 0.5f), ("ControlTime", 8f));
            var (red, blue) = game.Duel();
            var cp = game.Arena.ControlPoint;
            Vector3 away = RedTakesThePoint(red, blue);
            Assert.True(cp.States[CPState.Controlled].Enabled);

            // Red steps 3 m beside blue's waiting spot and blue takes the point alone, so after 2
            // s the flip is under way with blue's progress between 30 and 50.
            Game.Place(red, away + Vector3.right * 3, Vector3.forward);
            Game.Place(blue, Vector3.zero, Vector3.forward);
            Game.Run(2f);
            Assert.True(cp.States[CPState.Flipping].Enabled);
            Assert.InRange(cp.flipProgress[Team.Blue], 30f, 50f);
            // When blue leaves, the progress drains in the Deplete state; 2 s more brings it to
            // zero and control stays with red.
            Game.Place(blue, away, Vector3.forward);
            Game.Run(2f);
            Assert.True(cp.States[CPState.Deplete].Enabled);
            Assert.True(cp.flipProgress[Team.Blue] < 30f);
            Game.Run(2f);
            Assert.False(cp.States[CPState.Deplete].Enabled);
            Assert.Equal(0f, cp.flipProgress[Team.Blue]);
            Assert.Equal(Team.Red, cp.LastControl);

            // With both on the point it is contested, and overtime must start within 4 s.
            Game.Place(red, Vector3.zero, Vector3.forward);
            Game.Place(blue, Vector3.right, Vector3.forward);
            Game.Run(4f, () => cp.OTActive);
            Assert.True(cp.OTActive);
            Assert.True(game.Manager.GameStarted);
            // Once blue leaves, red alone ends the overtime and wins within 6 s.
            Game.Place(blue, away, Vector3.forward);
            Game.Run(6f, () => !game.Manager.GameStarted);
            Assert.False(game.Manager.GameStarted);
            Assert.Equal(Team.Red, cp.WinningTeam);
        }

        [Fact]
        public void ARivalLeavingAFlipInOvertimeHandsThePointBackToItsHolderWhoWins()
        {
            using var game = new Game(("UnlockTime", 0.5f), ("ControlTime", 3f));
            var (red, blue) = game.Duel();
            var cp = game.Arena.ControlPoint;
            Vector3 away = RedTakesThePoint(red, blue);
            // Blue stands 1 m from red on the held point, contesting it until overtime starts.
            Game.Place(blue, Vector3.right, Vector3.forward);
            Game.Run(4f, () => cp.OTActive);
            Assert.True(cp.OTActive);

            // In overtime red leaves and blue flips alone for 1 s; then blue leaves too, and the
            // point goes back to red, who must win within 4 s.
            Game.Place(red, away + Vector3.right * 3, Vector3.forward);
            Game.Run(1f);
            Assert.True(cp.States[CPState.Flipping].Enabled);
            Game.Place(blue, away, Vector3.forward);
            Game.Run(4f, () => !game.Manager.GameStarted);
            Assert.Equal(Team.Red, cp.LastControl);
            Assert.False(game.Manager.GameStarted);
            Assert.Equal(Team.Red, cp.WinningTeam);
        }

        [Fact]
        public void ADroppedFlagIsTakenAgainByARival()
        {
            using var game = new Game(("UnlockTime", 1f));
            game.Start("Puppet", "Puppet", 2);
            var arena = game.Arena;
            var red = game.Team<PuppetAI>(Team.Red);
            var blue = game.Team<PuppetAI>(Team.Blue)[0];
            Game.Place(game.Team<PuppetAI>(Team.Blue)[1], new Vector3(0, 0, 45), Vector3.forward);
            Game.Run(1.1f);
            // Six seconds on the blue flag's spot lets red[0] pick it up; moved 10 m off and hit
            // by blue[0], it must drop the flag.
            Game.Place(red[0], arena.BlueFlag.transform.position, Vector3.back);
            Game.Run(6f);
            Game.Place(red[0], new Vector3(10, 0, 0), Vector3.back);
            game.HitWithBall(red[0], blue);
            Game.Run(1f);
            Assert.Equal(Flag.FlagStatus.Dropped, arena.BlueFlag.CurrentStatus);

            // The second red then stands on the dropped flag and must end up carrying it, with the
            // flag parented under its transform.
            Game.Place(red[1], arena.BlueFlag.transform.position, Vector3.forward);
            Game.Run(6f);
            Assert.True(red[1].Carrier.HasFlag);
            Assert.True(arena.BlueFlag.transform.IsChildOf(red[1].transform));
        }
    }
}
