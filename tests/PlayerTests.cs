/*
 * Plays as a person inside a match. The manager spawns the player from the in-game menu, then keys
 * and mouse are pressed and released through Host while time runs. The tests read the player's
 * position, the power bar, balls, buffs and ragdoll bodies. Spawn bundles the opening steps,
 * leaving a grounded player.
 */
using System.Linq;
using AIGame.Core;
using UnityEngine;
using Xunit;

namespace AIGame.Tests
{
    // A person plays in the match.
    public class PlayerTests
    {
        static Player Spawn(Game game, bool red)
        {
            Game.Tap(KeyCode.Escape);                 // the in-game menu holds the spawn buttons
            game.Manager.SpawnPlayer(red);
            var player = Object.FindAnyObjectByType<Player>();
            // The player appears at the camera and falls, so the helper waits up to 3 s for
            // grounding, then a tenth more.
            Game.Run(3f, () => player.GetComponent<CharacterController>().isGrounded);
            Game.Run(0.1f);
            return player;
        }

        [Fact]
        public void APlayerSpawnsAtTheCameraIsFollowedTurnsWithTheMouseWalksAndThrowsABallAtTheAimPoint()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "NONE", 1);
            Vector3 camera = game.Arena.MainCamera.transform.position;
            Game.Tap(KeyCode.Escape);
            game.Manager.SpawnPlayer(true);
            var player = Object.FindAnyObjectByType<Player>();
            // The player starts exactly at the camera, the menu closes, the follow camera tracks
            // it, and three seconds later it stands at y = 0.
            Assert.Equal(camera, player.transform.position);
            Assert.False(game.Manager.MenuOpen);
            Assert.Equal(player.transform, game.Arena.MainCamera.GetComponent<FollowCamera>().target);
            Game.Run(3f);
            Assert.Equal(0f, player.transform.position.y, 2);

            Host.MoveMouse(45f, 0f);                   // a quarter turn to the right
            Host.Step(Game.Dt);
            // Facing +x, one second of W moves about 6 m and a second with Shift about 12 m more,
            // 17 to 19 m in all, with no drift in z.
            Vector3 start = player.transform.position;
            Host.Press(KeyCode.W);
            Game.Run(1f);
            Host.Release(KeyCode.W);
            Assert.InRange(player.transform.position.x - start.x, 5.5f, 6.5f);
            Host.Press(KeyCode.LeftShift);
            Host.Press(KeyCode.W);
            Game.Run(1f);
            Host.Release(KeyCode.W);
            Host.Release(KeyCode.LeftShift);
            Assert.InRange(player.transform.position.x - start.x, 17f, 19f);
            Assert.Equal(start.z, player.transform.position.z, 1);

            // Holding the mouse 2 s fills the bar to 0.2; release throws the player's ball at
            // speed 10, which ends disarmed over 3 m ahead in x, same z.
            Host.Press(KeyCode.Mouse0);
            Game.Run(2f);
            Assert.True(game.Arena.PowerBar.activeSelf);
            Assert.Equal(0.2f, game.Arena.PowerFill.fillAmount, 2);
            Host.Release(KeyCode.Mouse0);
            Game.Run(0.4f);
            Assert.False(game.Arena.PowerBar.activeSelf);
            var ball = Object.FindAnyObjectByType<Ball>();
            Assert.NotNull(ball);
            Assert.Equal(player.MyDetectable, ball.Parent);
            Assert.Equal(10f, ball.GetComponent<Rigidbody>().linearVelocity.magnitude, 0);
            Game.Run(3f);
            Assert.False(ball.Armed);
            Assert.True(ball.transform.position.x > player.transform.position.x + 3f);
            Assert.Equal(player.transform.position.z, ball.transform.position.z, 0);
        }

        [Fact]
        public void SpaceJumpsADoubleSpaceFliesAndWaterMakesItSwim()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "NONE", 1);
            var player = Spawn(game, false);

            // One Space lifts the player to 0.5–1.5 m after 0.2 s; it is back at y = 0 two seconds
            // later.
            Game.Tap(KeyCode.Space);
            Game.Run(0.2f);
            Assert.InRange(player.transform.position.y, 0.5f, 1.5f);
            Game.Run(2f);
            Assert.Equal(0f, player.transform.position.y, 2);

            // Two quick taps show the cape and holding Space a second climbs to 10–20 m; two more
            // taps hide it so the player drops.
            Game.Tap(KeyCode.Space);
            Game.Tap(KeyCode.Space);
            Assert.True(player.transform.Find("Cape").gameObject.activeSelf);
            Game.Run(0.4f);
            Host.Press(KeyCode.Space);
            Game.Run(1f);
            Host.Release(KeyCode.Space);
            Assert.InRange(player.transform.position.y, 10f, 20f);
            Game.Run(0.4f);
            Game.Tap(KeyCode.Space);
            Game.Tap(KeyCode.Space);
            Assert.False(player.transform.Find("Cape").gameObject.activeSelf);
            Game.Run(3f);

            // Set 5 m before the water's position, the player moves 3.5–4.5 m a second, forward
            // with W and straight back with S, keeping x.
            player.transform.position = game.Arena.Water.transform.position + new Vector3(0, 0, -5);
            Game.Run(0.1f);
            Vector3 start = player.transform.position;
            Host.Press(KeyCode.W);
            Game.Run(1f);
            Host.Release(KeyCode.W);
            Assert.InRange(player.transform.position.z - start.z, 3.5f, 4.5f);   // swimming speed
            start = player.transform.position;
            Host.Press(KeyCode.S);
            Game.Run(1f);
            Host.Release(KeyCode.S);
            Assert.InRange(player.transform.position.z - start.z, -4.5f, -3.5f);  // straight back, no spinning
            Assert.Equal(start.x, player.transform.position.x, 1);
        }

        [Fact]
        public void CtrlDodgesThenTheStandUpLetsItMoveAgain()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "NONE", 1);
            var player = Spawn(game, true);
            Vector3 start = player.transform.position;

            // For 0.3 s after Ctrl the dodge carries the player about 5 m along +z while A leaves
            // x alone; after it stands up, A moves it over 1 m toward -x.
            Game.Tap(KeyCode.LeftControl);
            Host.Press(KeyCode.A);
            Game.Run(0.3f);
            Assert.Equal(start.x, player.transform.position.x, 2);
            Assert.InRange(player.transform.position.z - start.z, 4.5f, 5.5f);
            Game.Run(0.5f);
            Assert.True(player.transform.position.x < start.x - 1f);
            Host.Release(KeyCode.A);
        }

        [Fact]
        public void ETakesThePowerUpItStandsIn()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "NONE", 1);
            var player = Spawn(game, true);
            var mushroom = game.Manager.PowerUps.Values.First();
            // Standing in a mushroom, E consumes it, and the single buff doubles the player's
            // speed of 12 to 24 or halves it to 6.
            player.transform.position = mushroom.transform.position;
            Game.Run(0.1f);

            Game.Tap(KeyCode.E);
            Assert.True(mushroom == null);
            var buff = Assert.Single(player.GetActiveBuffs());
            Assert.Equal(buff.BuffName == "Speed" ? 24f : 6f, player.GetSpeed());
        }

        [Fact]
        public void PFallsAsARagdollAndAnArmedBallKnocksThePlayerOutUnlessImmortal()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "Puppet", 1);
            var blue = game.Team<PuppetAI>(Team.Blue)[0];
            var player = Spawn(game, true);
            var pelvis = player.transform.Find("Pelvis").GetComponent<Rigidbody>();

            // Immortal keeps the player alive; off, the hit makes a ragdoll, pelvis non-kinematic
            // at lower z than the root, and blue scores.
            game.Arena.Immortal.isOn = true;
            game.HitWithBall(player, blue);
            Assert.True(player.IsAlive);

            game.Arena.Immortal.isOn = false;
            game.HitWithBall(player, blue);
            Assert.False(player.IsAlive);
            Assert.False(pelvis.isKinematic);
            Assert.True(pelvis.transform.position.z < player.transform.position.z - 0.1f);   // pushed away from the ball
            Assert.Equal(1, game.Manager.KnockoutCounts[Team.Blue]);
            // Ten seconds on the player is back in the red spawn with a kinematic pelvis; P then
            // drops it again as another blue knockout.
            Game.Run(10f);
            Assert.True(player.IsAlive);
            Assert.True(pelvis.isKinematic);
            Assert.True(game.Arena.RedSpawn.bounds.Contains(player.transform.position + Vector3.up * 0.1f));

            Game.Tap(KeyCode.P);
            Assert.False(player.IsAlive);
            Assert.False(pelvis.isKinematic);
            Assert.Equal(2, game.Manager.KnockoutCounts[Team.Blue]);
        }
    }
}
