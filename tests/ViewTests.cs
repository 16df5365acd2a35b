/*
 * Checks what players see of each agent: portrait frames and their paging at five a page, name
 * tags placed over agents in screen space, the vision cone mesh and its toggle, the ragdoll and
 * stun stars on a knockout, and billboards facing the camera. Each test starts a match, places
 * agents and runs time so that the views have updated before asserting.
 */
using System.Linq;
using AIGame.Core;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AIGame.Tests
{
    // Portraits, name tags and the visual helpers.
    public class ViewTests
    {
        [Fact]
        public void AFrameGoesGreyWhenDownedAndBackOnRespawnAndPortraitsShowFiveAPage()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("Puppet", "Puppet", 7);
            var red = game.Team<PuppetAI>(Team.Red);
            var frame = PersonTests.Frame(red[0]);
            var background = frame.Find("Background").GetComponent<Image>();
            var portrait = frame.Find("Portrait").GetComponent<Image>();
            // With seven agents, only the first five frames are active: one page.
            Assert.Equal(new[] { true, true, true, true, true, false, false },
                red.Select(a => PersonTests.Frame(a).gameObject.activeSelf));

            Game.Place(red[0], new Vector3(-10, 0, 0), Vector3.forward);
            // A hit knocks red[0] out at once; the frame turns grey with the Downed sprite, and 10
            // s later, after the respawn, it is back to white and Idle.
            game.HitWithBall(red[0], game.Team<PuppetAI>(Team.Blue)[0]);
            Assert.Equal(Color.gray, background.color);
            Assert.Equal(Color.gray, portrait.color);
            Assert.Equal("Downed", portrait.sprite.name);
            Game.Run(10f);
            Assert.Equal(Color.white, background.color);
            Assert.Equal(Color.white, portrait.color);
            Assert.Equal("Idle", portrait.sprite.name);

            // Scrolling to the seventh agent shows the second page, which holds only agents six
            // and seven.
            game.Arena.UIManager.ScrollToAgent(red[6]);
            Assert.Equal(new[] { false, false, false, false, false, true, true },
                red.Select(a => PersonTests.Frame(a).gameObject.activeSelf));
        }

        [Fact]
        public void NameTagsFollowTheirAgentsOnScreenAndHideBehindTheCamera()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("Puppet", "NONE", 1);
            var ai = game.Team<PuppetAI>(Team.Red)[0];
            var tag = game.Arena.NameCanvas.transform.GetChild(0);
            Assert.Equal(ai.MyName, tag.Find("Text").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal(Color.red, tag.Find("Text").GetComponent<TMPro.TMP_Text>().color);

            Game.Place(ai, new Vector3(0, 0, 0), Vector3.forward);
            Game.Run(0.1f);
            Vector3 screen = Camera.main.WorldToScreenPoint(ai.transform.Find("NamePlatePos").position);
            // The tag sits at the name plate's screen point measured from the canvas centre,
            // raised by 12 px.
            Assert.Equal(screen.x - Screen.width / 2f, tag.localPosition.x, 1);
            Assert.Equal(screen.y + 12f - Screen.height / 2f, tag.localPosition.y, 1);
            Assert.Equal(1f, tag.GetComponent<CanvasGroup>().alpha);

            // At z = -80 the agent is behind the camera, and the tag is hidden by alpha 0.
            Game.Place(ai, new Vector3(0, 0, -80), Vector3.forward);
            Game.Run(0.1f);
            Assert.Equal(0f, tag.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void TheVisionConeIsAFanClippedByWallsShownPerTheToggleAndHiddenOnAKnockout()
        {
            using var game = new Game(("UnlockTime", 500f));
            var (ai, blue) = game.Duel();
            var cone = ai.transform.Find("VisionCone");
            Game.Place(ai, new Vector3(0, 0, -35), Vector3.forward);   // the wall is 10 m ahead
            Game.Run(0.1f);
            var mesh = cone.GetComponent<MeshFilter>().sharedMesh;
            // 12 vertices and 10 triangles fit a fan of one apex and eleven ray ends, which puts
            // index 6 in the middle, straight ahead.
            Assert.Equal(12, mesh.vertices.Length);
            Assert.Equal(30, mesh.triangles.Length);
            Assert.Equal(9.5f, mesh.vertices[6].magnitude, 1);     // straight ahead, stopped by the wall
            Assert.Equal(ai.VisionRange, mesh.vertices[1].magnitude, 1);

            // The toggle's value is set first, and ToggleVisionCones then applies it to the cone.
            game.Arena.VisionCones.isOn = false;
            game.Arena.UIManager.ToggleVisionCones();
            Assert.False(cone.gameObject.activeSelf);
            game.Arena.VisionCones.isOn = true;
            game.Arena.UIManager.ToggleVisionCones();
            Assert.True(cone.gameObject.activeSelf);

            // A knockout hides the cone even with the toggle on.
            game.HitWithBall(ai, blue);
            Assert.False(cone.gameObject.activeSelf);
        }

        [Fact]
        public void AKnockoutTurnsOnTheRagdollAndStunStarsAndARespawnTurnsThemOff()
        {
            using var game = new Game(("UnlockTime", 500f));
            var (ai, blue) = game.Duel();
            var pelvis = ai.transform.Find("Pelvis");
            var stars = ai.transform.Find("StunStars");
            var body = ai.GetComponent<CapsuleCollider>();
            Game.Place(ai, new Vector3(0, 0, -10), Vector3.forward);
            Assert.True(pelvis.GetComponent<Rigidbody>().isKinematic);

            game.HitWithBall(ai, blue);
            // On a knockout the pelvis is handed to physics and the capsule is turned off, leaving
            // the ragdoll to fall.
            Assert.False(pelvis.GetComponent<Rigidbody>().isKinematic);
            Assert.False(body.enabled);
            Assert.True(stars.gameObject.activeSelf);
            Game.Run(1f);
            // After 1 s the stars follow 0.2 m above the pelvis, which has fallen to within 0.3 m
            // of the ground.
            Assert.True(Vector3.Distance(stars.position, pelvis.position + Vector3.up * 0.2f) < 0.05f);
            Assert.InRange(pelvis.position.y, 0f, 0.3f);

            // Ten seconds covers the respawn, which makes the bones kinematic again, re-enables
            // the capsule and hides the stars.
            Game.Run(10f);
            Assert.True(pelvis.GetComponent<Rigidbody>().isKinematic);
            Assert.True(body.enabled);
            Assert.False(stars.gameObject.activeSelf);
        }

        [Fact]
        public void BillboardsTurnToTheCamera()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("Puppet", "NONE", 1);
            var ai = game.Team<PuppetAI>(Team.Red)[0];
            Game.Place(ai, new Vector3(5, 0, 5), Vector3.right);
            Game.Run(0.1f);
            var camera = Camera.main.transform;
            // The name tag faces the same way as the camera.
            Assert.True(Vector3.Angle(ai.transform.Find("NameTag").forward, camera.forward) < 0.5f);

            var flame = Object.FindAnyObjectByType<FlameBilboard>().transform;
            Vector3 toCamera = camera.position - flame.position;
            // Flattening the camera direction checks that the flame turns only about the vertical
            // axis and stays upright.
            toCamera.y = 0;
            Assert.True(Vector3.Angle(flame.forward, toCamera) < 0.5f);
            Assert.Equal(0f, flame.forward.y, 3);
        }
    }
}
