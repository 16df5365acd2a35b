/*
 * Drives whole matches through the Game harness. Each test builds a fresh arena, starts agents,
 * places them by hand and moves simulated time forward in fixed steps. It then asserts on menus,
 * perception snapshots, positions, counters and control-point state. Time only advances inside
 * Game.Run and Host.Step, so each assertion sees exactly the frames run before it, and the tests
 * depend on the order of their Place, Run and Assert calls.
 */
using System.Linq;
using AIGame.Core;
using UnityEngine;
using Xunit;

namespace AIGame.Tests
{
    // The start menu, perception, movement, the throw and the control point.
    public class MatchTests
    {
        [Fact]
        public void TheStartMenuListsNoneAndEveryFactoryUpperCasedAndLoadsSavedToggles()
        {
            // Storing "False" under Names before the arena loads checks that the menu reads saved
            // toggles: names start off with the name canvas hidden, while vision cones, with
            // nothing stored, stay on.
            using var game = new Game(("Names", "False"));

            // The first option is NONE, the factory names follow in upper case, and both dropdowns
            // must hold the same list.
            var options = game.Arena.RedDropdown.options.Select(o => o.text).ToList();
            Assert.Equal("NONE", options[0]);
            Assert.Contains("SAMPLE", options);
            Assert.Contains("PUPPET", options);
            Assert.Equal(options, game.Arena.BlueDropdown.options.Select(o => o.text));
            Assert.True(game.Arena.StartMenu.gameObject.activeSelf);
            Assert.False(game.Arena.Names.isOn);
            Assert.False(game.Arena.NameCanvas.activeSelf);
            Assert.True(game.Arena.VisionCones.isOn);
        }

        [Fact]
        public void AnAgentSeesAnEnemyInItsConeButNotBehindAWallOrBehindItself()
        {
            using var game = new Game();
            var (red, blue) = game.Duel();

            // Red at z = -35 looks along +z, so blue 20 m ahead stands beyond the wall and must
            // stay unseen.
            Game.Place(red, new Vector3(0, 0, -35), Vector3.forward);
            Game.Place(blue, new Vector3(0, 0, -15), Vector3.forward);   // the wall stands at z = -25
            Game.Run(1f);
            Assert.Empty(red.GetVisibleEnemiesSnapshot());
            Assert.DoesNotContain("enemy+", red.Events);

            // Two metres aside and five ahead puts blue in red's cone in front of the wall; the
            // snapshot's Frame must equal the current frame.
            Game.Place(blue, new Vector3(2, 0, -30), Vector3.forward);
            Game.Run(1f);
            var seen = Assert.Single(red.GetVisibleEnemiesSnapshot());
            Assert.Equal(blue.AgentID, seen.Id);
            Assert.Equal(Time.frameCount, seen.Frame);
            Assert.Equal(new[] { "enemy+" }, red.Events.Where(e => e.StartsWith("enemy")));

            // Ten metres behind red is outside the cone, so one exit event follows the single
            // enter event.
            Game.Place(blue, new Vector3(0, 0, -45), Vector3.forward);
            Game.Run(1f);
            Assert.Empty(red.GetVisibleEnemiesSnapshot());
            Assert.Equal(new[] { "enemy+", "enemy-" }, red.Events.Where(e => e.StartsWith("enemy")));
        }

        [Fact]
        public void MoveToReachesTheSpotAndADodgeIsRefusedDuringItsCooldown()
        {
            using var game = new Game();
            game.Start("Puppet", "NONE", 1);
            var ai = game.Team<PuppetAI>(Team.Red)[0];
            Game.Place(ai, new Vector3(-20, 0, 0), Vector3.forward);

            ai.MoveTo(new Vector3(-20, 0, 12));
            Game.Run(3f);
            Assert.True(Vector3.Distance(ai.transform.position, new Vector3(-20, 0, 12)) < 0.1f);

            Assert.True(ai.CanDodge());
            // From x = -20 one dodge right must end about 5 m away, between -15.5 and -14.5; a
            // second dodge within the cooldown leaves x exactly unchanged.
            ai.StartDodge(Vector3.right);
            Game.Run(1f);
            Assert.InRange(ai.transform.position.x, -15.5f, -14.5f);
            Assert.False(ai.CanDodge());
            ai.StartDodge(Vector3.right);
            float x = ai.transform.position.x;
            Game.Run(1f);
            Assert.Equal(x, ai.transform.position.x);
        }

        [Fact]
        public void AThrownBallKnocksTheEnemyOutAndItRespawnsTenSecondsLaterInItsSpawnArea()
        {
            using var game = new Game();
            var (red, blue) = game.Duel();
            Game.Place(red, new Vector3(0, 0, 10), Vector3.forward);
            Game.Place(blue, new Vector3(0, 0, 22), Vector3.back);
            Game.Run(1f);

            red.RefreshOrAcquireTarget();
            Assert.True(red.TryGetTarget(out var target));
            Assert.True(red.ThrowBallAt(target));
            Assert.True(red.IsThrowing);
            Assert.False(red.ThrowBallAt(target));
            // After 1.5 s the ball hasn't knocked blue out yet; the next Run stops as soon as blue
            // goes down, at most 2 s later.
            Game.Run(1.5f);
            Assert.True(blue.IsAlive);

            Game.Run(2f, () => !blue.IsAlive);
            Assert.False(blue.IsAlive);
            Assert.Contains("death", blue.Events);
            Assert.Equal(1, game.Manager.KnockoutCounts[Team.Red]);
            Assert.Equal(0, game.Manager.KnockoutCounts[Team.Blue]);
            Assert.True(red.IsReloading);

            // Respawn takes ten seconds: 9.5 s after the knockout blue is still down, and one
            // second more brings it back inside the blue spawn area's x and z bounds.
            Game.Run(9.5f);
            Assert.False(blue.IsAlive);
            Game.Run(1f);
            Assert.True(blue.IsAlive);
            Assert.Contains("respawn", blue.Events);
            var area = game.Arena.BlueSpawn.bounds;
            Assert.InRange(blue.transform.position.x, area.min.x, area.max.x);
            Assert.InRange(blue.transform.position.z, area.min.z, area.max.z);
        }

        [Fact]
        public void TheControlPointUnlocksFlipsIsControlledAndEndsTheMatchWithItsHolderAsWinner()
        {
            // With UnlockTime 2, one second in the timer shows the remaining 1.0, and 2.5 s in the
            // point has left Locked for Flipping.
            using var game = new Game(("UnlockTime", 2f), ("ControlTime", 4f));
            game.Start("Puppet", "NONE", 1);
            var cp = game.Arena.ControlPoint;
            var red = game.Team<PuppetAI>(Team.Red)[0];
            Game.Place(red, Vector3.zero, Vector3.forward);

            Game.Run(1f);
            Assert.True(cp.States[CPState.Locked].Enabled);
            Assert.Equal("1.0", cp.References.Txt_timer.text);
            Game.Run(1.5f);
            Assert.False(cp.States[CPState.Locked].Enabled);
            Assert.True(cp.States[CPState.Flipping].Enabled);

            // Red stands alone on the point at the origin, so with ControlTime 4 five seconds give
            // red control; its progress then reaches 100.0% and ends the match with red's factory
            // name as winner.
            Game.Run(5f);
            Assert.True(cp.States[CPState.Controlled].Enabled);
            Assert.Equal(Team.Red, cp.LastControl);

            Game.Run(5f, () => !game.Manager.GameStarted);
            Assert.False(game.Manager.GameStarted);
            Assert.True(cp.States[CPState.GameOver].Enabled);
            Assert.Equal("100.0%", cp.References.Txt_progress_red.text);
            Assert.True(game.Arena.WinCanvas.activeSelf);
            Assert.Equal("PUPPET WINS!", game.Arena.Winner.text);
        }
    }
}
