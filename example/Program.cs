// The start: does Unity's part and no more. It loads the arena, plays the start menu as a user
// would, runs the frames at a fixed step and prints the game's log and the HUD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AIGame.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AIGame.Example
{
    /// <summary>
    /// Drives one match without a window. It parses options, loads the arena, plays menu actions a
    /// frame apart and clicks Start. It then steps fixed frames, firing timed actions and releasing
    /// held keys, until the game stops or the time cap passes.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each frame advances 0.02 s, so one simulated second takes 50 steps.
        /// </summary>
        public const float Dt = 0.02f;
        /// <summary>
        /// Keys pressed by hold:, each with the Time.time at which the match loop releases it.
        /// </summary>
        static readonly List<(KeyCode key, float until)> held = new List<(KeyCode, float)>();

        const string Usage =
@"usage: dotnet run --project example -- [options]
  --red NAME | --blue NAME   factory per team, as listed in the dropdowns (default Sample; NONE for none)
  --agents N                 agents per team (default 3)
  --seconds S                cap on the match time (default 400)
  --seed N                   random seed (default 1)
  --menu ACTION              done on the start menu before Start is clicked (repeatable)
  --at T:ACTION              done T seconds into the match (repeatable)
ACTION: key:K | hold:K:SECONDS | mouse:DX:DY | click:METHOD[:ARG] | type:FIELD=VALUE | toggle:NAME
  mouse:DX:DY moves the mouse by DX, DY in one frame (while the cursor is locked, 2 degrees a unit;
  DY up); K a KeyCode (O, I, C, Z, Q, E, W, Space, Mouse0 ...); METHOD a public UIManager or GameManager
  method (ShowSettingsMenu, HideSettingsMenu, ShowKeybindsMenu, SpawnPlayer:true ...); FIELD one of
  UnlockTime, ControlTime, CaptureBonus, MatchTimeLimit, AgentsPerTeam; NAME one of VisionCones,
  Names, Crosshair, Immortal.";

        /// <summary>
        /// Returns exit code 0 on a finished run and 2 on bad input. Unknown options or actions,
        /// unparsable numbers and a missing part of an action all print the message and the usage,
        /// even mid-match. Other exceptions are not caught.
        /// </summary>
        public static int Main(string[] args)
        {
            try { return Play(args); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(Usage);
                return 2;
            }
        }

        static int Play(string[] args)
        {
            // The defaults match the usage text: Sample for both teams, 3 agents, 400 s and seed
            // 1.
            string red = "Sample", blue = "Sample", agents = "3";
            float seconds = 400f;
            int seed = 1;
            var menu = new List<string>();
            var timed = new List<(float at, string action)>();
            for (int i = 0; i < args.Length; i++)
            {
                // Consumes the value after an option by advancing the loop index, so the loop
                // skips it. An option given as the last argument throws.
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--red": red = Next(); break;
                    case "--blue": blue = Next(); break;
                    case "--agents": agents = Next(); break;
                    // Invariant culture is used so "2.5" parses the same whatever the machine's
                    // locale.
                    case "--seconds": seconds = float.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--seed": seed = int.Parse(Next()); break;
                    case "--menu": menu.Add(Next()); break;
                    case "--at":
                        var at = Next();
                        int colon = at.IndexOf(':');
                        if (colon < 0) throw new ArgumentException("--at needs T:ACTION, not " + at);
                        // Only the first colon splits, so "12.5:key:Space" gives time 12.5 and
                        // action "key:Space".
                        timed.Add((float.Parse(at.Substring(0, colon), CultureInfo.InvariantCulture), at.Substring(colon + 1)));
                        break;
                    case "--help": Console.WriteLine(Usage); return 0;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }

            // The seed is set before the arena is built, so every draw from UnityEngine.Random
            // during the build and play follows it.
            UnityEngine.Random.InitState(seed);
            var arena = Arena.Load();
            // One frame runs before the first menu action, and another after each one.
            Host.Step(Dt);
            foreach (var action in menu) { Do(arena, action); Host.Step(Dt); }

            // Prints the factories the red dropdown offers; these are the names --red and --blue
            // are matched against.
            Console.WriteLine($"Start menu: red {string.Join(", ", arena.RedDropdown.options.Select(o => o.text))}");
            StartMatch(arena, red, blue, agents);

            // List.Sort is not stable, so actions sharing a time may run in either order. next
            // then walks the sorted list once.
            timed.Sort((a, b) => a.at.CompareTo(b.at));
            int next = 0;
            // report is the match time at which the next brief HUD line is printed: 30, then 60,
            // 90 and so on.
            float start = Time.time, report = 30f;
            // The loop stops when the game is no longer started or when seconds of match time have
            // passed.
            while (arena.GameManager.GameStarted && Time.time - start < seconds)
            {
                float t = Time.time - start;
                // Every action due by t runs before this frame's step; at t = 12.52, an action set
                // for 12.5 runs now.
                for (; next < timed.Count && timed[next].at <= t; next++) Do(arena, timed[next].action);
                // Iterates over a copy because released keys are removed from held inside the
                // loop.
                foreach (var (key, until) in held.ToArray())
                    if (Time.time >= until)
                    {
                        Host.Release(key);
                        held.Remove((key, until));
                        Console.WriteLine($"[{Time.time,8:F2}s] > release {key}");
                    }
                Host.Step(Dt);
                // t is read before the step, so the line for report 30 prints on the first frame
                // whose start is at or past 30 s.
                if (t >= report) { Console.WriteLine(Hud(arena, true)); Console.WriteLine("    " + View(arena)); report += 30f; }
            }
            // The last HUD uses the full form, with the winner line.
            Console.WriteLine(Hud(arena, false));
            return 0;
        }

        /// <summary>Picks a factory per team in the dropdowns, types the team size and clicks Start.</summary>
        public static void StartMatch(Arena arena, string red, string blue, string agents)
        {
            // The menu values are set before StartGame is called, as a user would fill the menu
            // and then press Start.
            arena.RedDropdown.value = Option(arena.RedDropdown, red);
            arena.BlueDropdown.value = Option(arena.BlueDropdown, blue);
            arena.AgentsPerTeam.text = agents;
            arena.GameManager.StartGame();
        }

        static int Option(TMP_Dropdown dropdown, string name)
        {
            // Matches the upper-cased name against the option texts, so --red sample and --red
            // Sample both find SAMPLE. An absent team is an ArgumentException, which Main turns
            // into the usage text and exit code 2.
            int index = dropdown.options.FindIndex(o => o.text == name.ToUpperInvariant());
            if (index < 0) throw new ArgumentException($"no team {name} in the dropdown");
            return index;
        }

        /// <summary>What a user does by hand: a key, a held key, a button, a typed value or a toggle.</summary>
        public static void Do(Arena arena, string action)
        {
            Console.WriteLine($"[{Time.time,8:F2}s] > {action}");
            // Splits on ':', so "hold:W:1.5" becomes [hold, W, 1.5]. A missing part throws
            // IndexOutOfRangeException, and an unknown verb throws ArgumentException; Main catches
            // both.
            var parts = action.Split(':');
            switch (parts[0])
            {
                case "key":
                    // A tap: the key is pressed for exactly one frame, then released.
                    Host.Press(Key(parts[1]));
                    Host.Step(Dt);
                    Host.Release(Key(parts[1]));
                    break;
                case "hold":
                    // The key is pressed now, and the match loop releases it once Time.time
                    // reaches now plus the given seconds.
                    Host.Press(Key(parts[1]));
                    held.Add((Key(parts[1]), Time.time + float.Parse(parts[2], CultureInfo.InvariantCulture)));
                    break;
                case "mouse":
                    // The mouse delta applies for one frame.
                    Host.MoveMouse(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
                    Host.Step(Dt);
                    break;
                case "click":
                    // A third part, if present, becomes the method's argument, as in
                    // click:SpawnPlayer:true.
                    Click(arena, parts[1], parts.Length > 2 ? parts[2] : null);
                    break;
                case "type":
                    // "AgentsPerTeam=5" splits into the field name and the text typed into it.
                    var kv = parts[1].Split('=');
                    ((TMP_InputField)Field(arena, kv[0])).text = kv[1];
                    break;
                case "toggle":
                    // Flips the toggle, then calls the handler its button would: ToggleNames for
                    // Names, and ToggleImmortality for Immortal.
                    var toggle = (Toggle)Field(arena, parts[1]);
                    toggle.isOn = !toggle.isOn;
                    Click(arena, parts[1] == "Immortal" ? "ToggleImmortality" : "Toggle" + parts[1], null);
                    break;
                default: throw new ArgumentException("unknown action " + action);
            }
            // After each action, the view is printed with the current time.
            Console.WriteLine($"[{Time.time,8:F2}s]   {View(arena)}");
        }

        /// <summary>What the screen shows besides the HUD: the camera, the dummies and the player.</summary>
        public static string View(Arena arena)
        {
            // Builds one status line: the camera's mode and facing, and each dummy with its team,
            // position and down state. When a Player exists, it adds the player's position, its
            // power while the bar shows, and each of its balls.
            var follow = arena.MainCamera.GetComponent<FollowCamera>();
            string camera = (follow.enabled && follow.target != null ? "camera follows " + follow.target.name : "camera flies free") +
                $" looking {arena.MainCamera.transform.forward}";
            // Dummies come from BaseAI.All, filtered to the Dummy type.
            var dummies = BaseAI.All.OfType<Dummy>()
                .Select(d => $"{d.MyDetectable.TeamID} dummy{(d.IsAlive ? "" : " (down)")} at {d.transform.position}");
            var player = UnityEngine.Object.FindAnyObjectByType<Player>();
            // A ball counts as the player's when its Parent is the player's Detectable. A ball
            // that is not Armed is printed as landed.
            string you = player == null ? "" : $" | player {player.MyDetectable.TeamID} at {player.transform.position}{(player.IsAlive ? "" : " (down)")}" +
                (arena.PowerBar.activeSelf ? $", power {arena.PowerFill.fillAmount:P0}" : "") +
                string.Concat(Detectable.All.Select(d => d.GetComponent<Ball>()).Where(b => b != null && b.Parent == player.MyDetectable)
                    .Select(b => $", its ball at {b.transform.position}{(b.Armed ? "" : " (landed)")}"));
            string menu = arena.InGameMenu.gameObject.activeSelf ? " | in-game menu open" : "";
            return camera + menu + (dummies.Any() ? " | " + string.Join(", ", dummies) : "") + you;
        }

        /// <summary>
        /// Looks up a public field of Arena by its exact, case-sensitive name. A missing field and
        /// one that is still null both give "no field".
        /// </summary>
        static object Field(Arena arena, string name) =>
            typeof(Arena).GetField(name)?.GetValue(arena) ?? throw new ArgumentException("no field " + name);

        /// <summary>
        /// The lookup ignores case, so key:space works. An unknown name makes Enum.Parse throw
        /// ArgumentException.
        /// </summary>
        static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        // The public method that the scene's button calls.
        static void Click(Arena arena, string method, string arg)
        {
            // UIManager is asked first, then GameManager, and the first public instance method
            // with that name is invoked. The argument is converted to the first parameter's type
            // with invariant culture, so "true" becomes a bool; a method with no parameters gets
            // none.
            foreach (var target in new object[] { arena.UIManager, arena.GameManager })
            {
                var m = target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
                if (m == null) continue;
                var p = m.GetParameters();
                m.Invoke(target, p.Length == 0 ? null : new[] { Convert.ChangeType(arg, p[0].ParameterType, CultureInfo.InvariantCulture) });
                return;
            }
            // Reached when neither manager has the method.
            throw new ArgumentException("no button calls " + method);
        }

        /// <summary>The HUD as a person reads it: timer, knockouts, captures, control, portraits, winner.</summary>
        public static string Hud(Arena arena, bool brief)
        {
            // Reads back the texts the game wrote. Faces lists each active CharacterFrame under a
            // team container as its name text plus the portrait sprite's name, such as NAME[Idle].
            // The brief form adds the portraits on the same line. The full form adds a second line
            // with the winner text while WinCanvas is active, otherwise "no winner yet".
            var r = arena.CpReferences;
            string Faces(Transform team) => string.Join(" ", team.Cast<Transform>()
                .Select(t => t.GetComponent<CharacterFrame>())
                .Where(f => f != null && f.gameObject.activeSelf)
                .Select(f => f.transform.Find("Name").GetComponent<TMP_Text>().text + "[" + f.transform.Find("Portrait").GetComponent<Image>().sprite?.name + "]"));
            string line = $"HUD {arena.Timer.text} | knockouts RED {arena.RedKnockouts.text} BLUE {arena.BlueKnockouts.text}" +
                $" | flag captures RED {arena.RedCaptures.text} BLUE {arena.BlueCaptures.text}" +
                $" | control RED {r.Txt_progress_red.text} BLUE {r.Txt_progress_blue.text}";
            if (brief) return line + $" | red: {Faces(arena.RedPortraits)} | blue: {Faces(arena.BluePortraits)}";
            return line + "\n" + (arena.WinCanvas.activeSelf ? arena.Winner.text : "no winner yet");
        }
    }
}
