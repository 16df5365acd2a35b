/*
 * Plays menus, settings and spectator controls as a person would. UIManager calls stand in for
 * button presses, and Game.Tap and Host.MoveMouse stand in for keys and mouse. Each test then
 * reads the Arena's widgets, the cameras and the settings kept in PlayerPrefs. The Frame helper
 * uses reflection on UIManager's private agentFrameMap to find an agent's on-screen frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AIGame.Core;
using AIGame.Example;
using UnityEngine;
using Xunit;

namespace AIGame.Tests
{
    // Settings, menus, spectating and dummies, as a person does them.
    public class PersonTests
    {
        [Fact]
        public void SettingsShowSavedValuesSaveTheOnesThatParseAndTheNextMatchUsesThem()
        {
            using var game = new Game();
            var arena = game.Arena;
            arena.UIManager.ShowSettingsMenu();
            Assert.True(arena.SettingsMenu.gameObject.activeSelf);
            // With nothing stored the fields show UnlockTime 30, ControlTime 100, CaptureBonus 10
            // and MatchTimeLimit 300.
            Assert.Equal(new[] { "30", "100", "10", "300" },
                new[] { arena.UnlockTime, arena.ControlTime, arena.CaptureBonus, arena.MatchTimeLimit }.Select(i => i.text));

            // Hiding the menu keeps only values that parse: "forty" is dropped so ControlTime
            // stays 100, while 12 and 90 reach the next match's control point and manager.
            arena.UnlockTime.text = "12";
            arena.ControlTime.text = "forty";
            arena.MatchTimeLimit.text = "90";
            arena.UIManager.HideSettingsMenu();
            Assert.True(arena.StartMenu.gameObject.activeSelf);
            arena.UIManager.ShowSettingsMenu();
            Assert.Equal(new[] { "12", "100", "90" }, new[] { arena.UnlockTime, arena.ControlTime, arena.MatchTimeLimit }.Select(i => i.text));

            game.Start("NONE", "NONE", 1);
            Assert.Equal(12f, arena.ControlPoint.UnlockTime);
            Assert.Equal(100f, arena.ControlPoint.ControlTime);
            Assert.Equal(90f, game.Manager.MatchTimeLimit);
        }

        [Fact]
        public void TheFourTogglesAreSavedAndRestoredAtTheNextStart()
        {
            using var game = new Game();
            var arena = game.Arena;
            // Each toggle is set first and its handler called after, as a click would; the names
            // handler also hides the name canvas.
            arena.VisionCones.isOn = false; arena.UIManager.ToggleVisionCones();
            arena.Names.isOn = false; arena.UIManager.ToggleNames();
            arena.Crosshair.isOn = false; arena.UIManager.ToggleCrosshair();
            arena.Immortal.isOn = true; arena.UIManager.ToggleImmortality();
            Assert.False(arena.NameCanvas.activeSelf);

            Host.PlayerPrefsPath = Host.PlayerPrefsPath;   // read back from the file, as a new run would
            // A second arena is loaded and stepped once so it starts from the saved toggles.
            var next = Arena.Load();
            Host.Step(Game.Dt);
            Assert.Equal(new[] { false, false, false, true }, new[] { next.VisionCones, next.Names, next.Crosshair, next.Immortal }.Select(t => t.isOn));
            Assert.False(next.NameCanvas.activeSelf);
        }

        [Fact]
        public void EscapeOpensAndClosesTheInGameMenuWhichFreesTheMouseAndKeybindsShowOnTheirOwn()
        {
            using var game = new Game();
            game.Start("NONE", "NONE", 1);
            var arena = game.Arena;
            Assert.False(arena.StartMenu.gameObject.activeSelf);
            // A started match hides the cursor; Escape opens the in-game menu, sets MenuOpen and
            // shows and unlocks the cursor.
            Assert.False(Cursor.visible);

            Game.Tap(KeyCode.Escape);
            Assert.True(arena.InGameMenu.gameObject.activeSelf);
            Assert.True(game.Manager.MenuOpen);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Vector3 look = arena.MainCamera.transform.forward;
            Host.MoveMouse(45f, 0f);                   // the freed cursor doesn't turn the camera
            Host.Step(Game.Dt);
            Assert.Equal(look, arena.MainCamera.transform.forward);

            // Keybinds replace the in-game menu, and one Escape closes both, clears MenuOpen and
            // locks the cursor again.
            arena.UIManager.ShowKeybindsMenu();
            Assert.True(arena.KeybindsMenu.gameObject.activeSelf);
            Assert.False(arena.InGameMenu.gameObject.activeSelf);

            Game.Tap(KeyCode.Escape);
            Assert.False(arena.KeybindsMenu.gameObject.activeSelf);
            Assert.False(game.Manager.MenuOpen);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void SpectatingSwitchesBetweenFreeFlyAndFollowingTheNextAndPreviousAgent()
        {
            using var game = new Game();
            game.Start("Puppet", "Puppet", 2);
            var arena = game.Arena;
            var follow = arena.MainCamera.GetComponent<FollowCamera>();
            var free = arena.MainCamera.GetComponent<FreeFlyCamera>();
            // Two puppets a side make four agents, and the indices below are positions in this
            // list.
            var all = BaseAI.All.ToList();
            Assert.True(free.enabled);

            // Z switches to following all[1], hides names and grows its frame to 1.2; after 0.1 s
            // the camera is within 8 m of it.
            Game.Tap(KeyCode.Z);
            Assert.True(follow.enabled);
            Assert.False(free.enabled);
            Assert.Equal(all[1].transform, follow.target);
            Assert.False(arena.NameCanvas.activeSelf);
            Assert.Equal(1.2f, Frame(all[1]).localScale.x, 3);
            Game.Run(0.1f);
            Assert.True(Vector3.Distance(arena.MainCamera.transform.position, all[1].transform.position) < 8f);

            // Q moves forward to all[2] and resets the old frame to 1; E steps back, so three
            // presses from index 2 go 1, 0, then 3.
            Game.Tap(KeyCode.Q);
            Assert.Equal(all[2].transform, follow.target);
            Assert.Equal(1f, Frame(all[1]).localScale.x, 3);
            Game.Tap(KeyCode.E);
            Game.Tap(KeyCode.E);
            Game.Tap(KeyCode.E);
            Assert.Equal(all[3].transform, follow.target);   // wraps from the first to the last

            // C returns to free flight, shows names again and resets the followed frame's scale.
            Game.Tap(KeyCode.C);
            Assert.True(free.enabled);
            Assert.False(follow.enabled);
            Assert.True(arena.NameCanvas.activeSelf);
            Assert.Equal(1f, Frame(all[3]).localScale.x, 3);
        }

        // The agent's frame as UIManager keeps it; names may repeat once the shared list runs out.
        internal static RectTransform Frame(BaseAI agent) =>
            ((Dictionary<BaseAI, CharacterFrame>)typeof(UIManager).GetField("agentFrameMap", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Object.FindAnyObjectByType<UIManager>()))[agent].GetComponent<RectTransform>();

        [Fact]
        public void TheMouseTurnsTheFreeCameraThenODropsARedDummyWhereItLooksAndAKnockedOutDummyIsRemoved()
        {
            using var game = new Game(("UnlockTime", 500f));
            game.Start("NONE", "Puppet", 1);
            var camera = game.Arena.MainCamera.transform;
            Host.MoveMouse(45f, 0f);                   // a quarter turn to the right
            Host.Step(Game.Dt);
            Assert.True(camera.forward.x > 0.8f);
            // The turned camera's ray hits the ground layer, and O must put the dummy at that hit
            // point.
            Assert.True(Physics.Raycast(camera.position, camera.forward, out var look, 200f, 1 << Arena.GroundLayer));

            Game.Tap(KeyCode.O);
            var dummy = Assert.Single(BaseAI.All.OfType<Dummy>());
            Assert.Equal(Team.Red, dummy.MyDetectable.TeamID);
            Assert.True(Vector3.Distance(look.point, dummy.transform.position) < 0.01f);
            Vector3 toCamera = camera.position - dummy.transform.position;
            toCamera.y = 0;
            Assert.True(Vector3.Angle(dummy.transform.forward, toCamera) < 1f);

            Game.Tap(KeyCode.I);
            Assert.Contains(BaseAI.All.OfType<Dummy>(), d => d.MyDetectable.TeamID == Team.Blue);

            // The blue puppet's ball knocks the dummy out; 10.5 s later it is destroyed instead of
            // respawning, and blue gets the knockout.
            game.HitWithBall(dummy, game.Team<PuppetAI>(Team.Blue)[0]);
            Assert.False(dummy.IsAlive);
            Game.Run(10.5f);
            Assert.True(dummy == null);
            Assert.Equal(1, game.Manager.KnockoutCounts[Team.Blue]);
        }
    }
}
