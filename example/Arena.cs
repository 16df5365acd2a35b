// The example's stand-in for the game's Unity scene and prefabs: the plainest arena that lets every
// part of the game run. Each object holds only the components and serialised fields that the game's
// code reads, set by reflection as Unity's scene loader sets them. Art is a blank placeholder.
using System;
using System.Reflection;
using AIGame.Core;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace AIGame.Example
{
    /// <summary>
    /// Holds a reference to every object Build creates, so the driver can set menu values and read
    /// the HUD back. Program's Field lookup finds members here by exact name among public fields
    /// only, so the public toggle and input-field names are also the names its type: and toggle:
    /// actions accept.
    /// </summary>
    public class Arena
    {
        /// <summary>
        /// These are layer indices, not masks. GroundLayer becomes the mask 1 &lt;&lt; 6 = 64 for
        /// GameManager. AgentLayer marks agent prefabs and, through Make, their children.
        /// PlayerLayer marks the player, whose aim mask leaves out 1 &lt;&lt; 9 = 512.
        /// </summary>
        public const int GroundLayer = 6, AgentLayer = 8, PlayerLayer = 9;

        public GameObject Floor, MainCamera, Wall, Water, Kill;
        public GameManager GameManager;
        public UIManager UIManager;
        public ControlPoint ControlPoint;
        public CaptureTheFlag CaptureTheFlag;
        public FoilageManager Foliage;
        public BoxCollider RedSpawn, BlueSpawn;
        /// <summary>
        /// These are internal rather than public, so Program's Field lookup, which sees public
        /// fields only, cannot reach the flags.
        /// </summary>
        internal Flag RedFlag, BlueFlag;
        public FlagZone[] RedZones, BlueZones;
        public TeamPrefabs AgentPrefab, DummyPrefab, PlayerPrefab;
        public GameObject RedBall, BlueBall, Mushroom;
        public Toggle VisionCones, Names, Crosshair, Immortal;
        public TMP_Dropdown RedDropdown, BlueDropdown;
        /// <summary>
        /// The settings values and the team size are kept here so a type: action can write them by
        /// name; StartMatch fills AgentsPerTeam before starting.
        /// </summary>
        public TMP_InputField AgentsPerTeam, UnlockTime, ControlTime, CaptureBonus, MatchTimeLimit;
        public Canvas StartMenu, SettingsMenu, InGameMenu, KeybindsMenu, GameUI;
        public GameObject WinCanvas, NameCanvas, PowerBar;
        public Image PowerFill;
        public TMP_Text Timer, SuddenDeath, RedKnockouts, BlueKnockouts, RedCaptures, BlueCaptures, Winner;
        public Transform RedPortraits, BluePortraits;
        public CP_References CpReferences;

        /// <summary>Sets a serialised field, or the backing field of a [field: SerializeField] property.</summary>
        public static void Set(object target, string name, object value)
        {
            // DeclaredOnly plus the walk up the base types is needed because a private field
            // declared in a base class is not returned by GetField on the derived type. Each class
            // in the chain is asked in turn, starting from the runtime type.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                // The plain name is tried first, then the auto-property backing field
                // <Name>k__BackingField, so "Name" also reaches a [field: SerializeField] property
                // called Name.
                var f = t.GetField(name, all) ?? t.GetField($"<{name}>k__BackingField", all);
                // The first match wins, so a field in the most derived class hides one of the same
                // name further up.
                if (f != null) { f.SetValue(target, value); return; }
            }
            // This is reached when no class in the chain has either name, for example after a
            // field is renamed. Main's exception filter does not cover MissingFieldException, so
            // the run ends with it unhandled.
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>
        /// Creates the object with the given components already on it. SetParent with false keeps
        /// the local transform, so position is relative to the parent. The parent's layer is copied
        /// once, at creation: Agent sets AgentLayer before adding children, so they all land on
        /// layer 8, while a layer set on a parent afterwards would not reach its existing children.
        /// </summary>
        static GameObject Make(string name, Transform parent = null, Vector3 position = default, params Type[] types)
        {
            var go = new GameObject(name, types);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            if (parent != null) go.layer = parent.gameObject.layer;
            return go;
        }

        /// <summary>
        /// The trigger flag chooses between a solid blocker and a trigger volume. Centre and size
        /// are local, so a centre at half the height puts the box's base on the object's origin.
        /// </summary>
        static T Box<T>(GameObject go, Vector3 center, Vector3 size, bool trigger) where T : BoxCollider
        {
            var box = go.AddComponent<T>();
            box.center = center; box.size = size; box.isTrigger = trigger;
            return box;
        }

        /// <summary>
        /// UI objects get their RectTransform at creation, before the UI component is added.
        /// </summary>
        static TMP_Text Text(string name, Transform parent) => Make(name, parent, default, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        static Image Img(string name, Transform parent) => Make(name, parent, default, typeof(RectTransform)).AddComponent<Image>();
        static Canvas MakeCanvas(string name, Transform parent) => Make(name, parent, default, typeof(RectTransform)).AddComponent<Canvas>();

        /// <summary>
        /// Builds a flat square with sides of 2 × half on the y = 0 plane, centred on the origin,
        /// from four corners and two triangles. Plane(50) spans -50 to 50 on both x and z.
        /// </summary>
        static Mesh Plane(float half) => new Mesh
        {
            name = "Plane",
            vertices = new[] { new Vector3(-half, 0, -half), new Vector3(half, 0, -half), new Vector3(-half, 0, half), new Vector3(half, 0, half) },
            triangles = new[] { 0, 2, 1, 2, 3, 1 }
        };

        /// <summary>
        /// Hands the Animator its states through the non-public "states" list. Each AnimatorState,
        /// as used below, names a trigger and a length in seconds, and optionally an end event, a
        /// next state or state behaviours.
        /// </summary>
        static Animator Animator(GameObject go, params AnimatorState[] states)
        {
            var animator = go.AddComponent<Animator>();
            Set(animator, "states", new System.Collections.Generic.List<AnimatorState>(states));
            return animator;
        }

        /// <summary>Unloads whatever is there and loads the arena.</summary>
        public static Arena Load()
        {
            Host.Unload();
            var arena = new Arena();
            // Build is passed in as the scene's build step; the returned Arena's fields are filled
            // only once Build has run.
            Host.LoadScene(arena.Build);
            return arena;
        }

        /// <summary>
        /// Builds the whole scene in one pass: ground, props, camera and spawns first, then the UI,
        /// control point, flags and prefabs, and last the managers that are wired to them.
        /// </summary>
        void Build()
        {
            // Floor: a 100 m plane on the ground layer; the middle band of its texture is green.
            Floor = Make("Floor");
            Floor.layer = GroundLayer;
            // Columns 4 through 11, 8 of the 16, are green in every row; the other eight columns
            // are brown.
            var texture = new Texture2D(16, 16);
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                    texture.SetPixel(x, y, x >= 4 && x < 12 ? new Color(0.2f, 0.7f, 0.2f) : new Color(0.5f, 0.35f, 0.2f));
            var plane = Plane(50f);
            // The same mesh feeds the renderer and the MeshCollider, so what is drawn and what is
            // collided with are one surface.
            Floor.AddComponent<MeshFilter>().sharedMesh = plane;
            Floor.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Ground", mainTexture = texture };
            Floor.AddComponent<MeshCollider>().sharedMesh = plane;

            // A centre 2.5 up with height 5 puts the wall from y = 0 to 5, as a solid 10 × 1 block
            // across z = -25.
            Wall = Make("Wall", null, new Vector3(0, 0, -25));
            Box<BoxCollider>(Wall, new Vector3(0, 2.5f, 0), new Vector3(10, 5, 1), false);
            // Water is a trigger tagged "Water". With centre -1 and height 2.2 it spans y -2.1 to
            // 0.1, so its top sits 0.1 above the floor over a 12 × 12 patch at z = 40.
            Water = Make("Water", null, new Vector3(0, 0, 40));
            Water.tag = "Water";
            Box<BoxCollider>(Water, new Vector3(0, -1, 0), new Vector3(12, 2.2f, 12), true);
            // A 200 × 200 trigger tagged "Kill", spanning y -6 to -4: it lies below the floor and
            // is twice the floor's width.
            Kill = Make("Kill", null, new Vector3(0, -5, 0));
            Kill.tag = "Kill";
            Box<BoxCollider>(Kill, Vector3.zero, new Vector3(200, 2, 200), true);
            // The flame is a child 2 m above the torch base, in the (45, 45) corner.
            var torch = Make("Torch", null, new Vector3(45, 0, 45));
            Make("Flame", torch.transform, new Vector3(0, 2, 0)).AddComponent<FlameBilboard>();

            // From (0, 30, -45), LookAt(Vector3.zero) tilts the camera down toward the arena's
            // centre. The "MainCamera" tag is what Camera.main looks for.
            MainCamera = Make("Main Camera", null, new Vector3(0, 30, -45));
            MainCamera.tag = "MainCamera";
            MainCamera.transform.LookAt(Vector3.zero);
            MainCamera.AddComponent<Camera>();
            // The free-fly and follow cameras share one object. Follow starts disabled, so
            // free-fly is the starting view; Program's View checks follow.enabled to report which
            // mode is in use.
            var freeFly = MainCamera.AddComponent<FreeFlyCamera>();
            var follow = MainCamera.AddComponent<FollowCamera>();
            follow.enabled = false;

            // Spawn boxes are 8 × 8 triggers at x = ±40. Euler(0, 90, 0) turns red's forward from
            // +z to +x, toward the centre; blue's -90 turns it to -x, also toward the centre.
            RedSpawn = Box<BoxCollider>(Make("RedSpawn", null, new Vector3(-40, 0, 0)), Vector3.zero, new Vector3(8, 1, 8), true);
            RedSpawn.transform.rotation = Quaternion.Euler(0, 90, 0);
            BlueSpawn = Box<BoxCollider>(Make("BlueSpawn", null, new Vector3(40, 0, 0)), Vector3.zero, new Vector3(8, 1, 8), true);
            BlueSpawn.transform.rotation = Quaternion.Euler(0, -90, 0);

            // These builders fill DummyPrefab, PlayerPrefab, AgentPrefab, ControlPoint and
            // Mushroom, which the GameManager and foliage lines below read. They must stay ahead
            // of those lines, or those lines would hit null references.
            BuildUI();
            BuildControlPoint();
            BuildFlags();
            BuildPrefabs();

            var gm = Make("GameManager");
            GameManager = gm.AddComponent<GameManager>();
            // Every name passed to Set must match a serialised field on GameManager. spawnAreas is
            // ordered red, then blue.
            Set(GameManager, "spawnAreas", new[] { RedSpawn, BlueSpawn });
            Set(GameManager, "redDummyPrefab", DummyPrefab.For(Team.Red));
            Set(GameManager, "blueDummyPrefab", DummyPrefab.For(Team.Blue));
            // The layer index is turned into a mask: 1 << 6 = 64.
            Set(GameManager, "groundLayer", (LayerMask)(1 << GroundLayer));
            Set(GameManager, "freeflyCamera", freeFly);
            Set(GameManager, "followCamera", follow);
            Set(GameManager, "redPlayerPrefab", PlayerPrefab.For(Team.Red));
            Set(GameManager, "bluePlayerPrefab", PlayerPrefab.For(Team.Blue));
            Set(GameManager, "redAgentPrefab", AgentPrefab.For(Team.Red));
            Set(GameManager, "blueAgentPrefab", AgentPrefab.For(Team.Blue));
            // The objective is the control point's GameObject, not its ControlPoint component.
            Set(GameManager, "Objective", ControlPoint.gameObject);

            // The spectator manager gets the same two camera components as GameManager, so both
            // managers act on one camera object.
            var spectator = Make("SpectatorManager").AddComponent<SpectatorManager>();
            Set(spectator, "FollowCam", follow);
            Set(spectator, "FreeFlyCam", freeFly);

            // Foliage takes the floor as its ground and Mushroom from BuildPrefabs, which has
            // already run by this point; its own GameObject serves as parent.
            Foliage = Make("Foliage").AddComponent<FoilageManager>();
            Foliage.ground = Floor;
            Foliage.parent = Foliage.gameObject;
            Foliage.mushroomPrefab = Mushroom;
        }

        /// <summary>
        /// Every canvas is a child of the UIManager object. The references Program needs are also
        /// kept on the Arena so it can drive and read them. WinCanvas starts inactive, and Hud
        /// takes its being active as the sign that a winner is shown.
        /// </summary>
        void BuildUI()
        {
            var ui = Make("UIManager");
            UIManager = ui.AddComponent<UIManager>();
            var root = ui.transform;
            NameCanvas = MakeCanvas("NameCanvas", root).gameObject;
            var crosshair = MakeCanvas("CrosshairCanvas", root);
            InGameMenu = MakeCanvas("InGameMenu", root);
            StartMenu = MakeCanvas("StartMenu", root);
            SettingsMenu = MakeCanvas("SettingsMenu", root);
            GameUI = MakeCanvas("GameUI", root);
            KeybindsMenu = MakeCanvas("KeybindsMenu", root);
            WinCanvas = MakeCanvas("WinCanvas", root).gameObject;
            WinCanvas.SetActive(false);
            Set(UIManager, "nameCanvas", NameCanvas);
            Set(UIManager, "crosshairCanvas", crosshair);
            Set(UIManager, "inGameMenuCanvas", InGameMenu);
            Set(UIManager, "startMenuCanvas", StartMenu);
            Set(UIManager, "settingsMenuCanvas", SettingsMenu);
            Set(UIManager, "gameUI", GameUI);
            Set(UIManager, "keybindsCanvas", KeybindsMenu);
            Set(UIManager, "winCanvas", WinCanvas);

            // The toggles go on the in-game menu and are assigned to UIManager's public properties
            // directly. Their Arena field names are the names the toggle: action takes.
            Toggle MakeToggle(string name, Canvas menu) => Make(name, menu.transform, default, typeof(RectTransform)).AddComponent<Toggle>();
            UIManager.VisionConesToggle = VisionCones = MakeToggle("VisionCones", InGameMenu);
            UIManager.NamesToggle = Names = MakeToggle("Names", InGameMenu);
            UIManager.CrosshairToggle = Crosshair = MakeToggle("Crosshair", InGameMenu);
            UIManager.ImmortalToggle = Immortal = MakeToggle("Immortal", InGameMenu);

            // Four inputs go on the settings menu and the team size on the start menu. StartMatch
            // writes AgentsPerTeam's text before clicking Start.
            TMP_InputField Input(string name, Canvas menu) => Make(name, menu.transform, default, typeof(RectTransform)).AddComponent<TMP_InputField>();
            Set(UIManager, "inputUnlockTime", UnlockTime = Input("UnlockTime", SettingsMenu));
            Set(UIManager, "inputControlTime", ControlTime = Input("ControlTime", SettingsMenu));
            Set(UIManager, "inputCaptureBonus", CaptureBonus = Input("CaptureBonus", SettingsMenu));
            Set(UIManager, "inputMatchTimeLimit", MatchTimeLimit = Input("MatchTimeLimit", SettingsMenu));
            Set(UIManager, "agentsPerTeamInput", AgentsPerTeam = Input("AgentsPerTeam", StartMenu));
            // The dropdowns are created with no options. Program prints the red one's options
            // after a frame has run and looks teams up in them by upper-case name.
            Set(UIManager, "blueDropdown", BlueDropdown = Make("BlueTeam", StartMenu.transform, default, typeof(RectTransform)).AddComponent<TMP_Dropdown>());
            Set(UIManager, "redDropdown", RedDropdown = Make("RedTeam", StartMenu.transform, default, typeof(RectTransform)).AddComponent<TMP_Dropdown>());

            // The power bar starts hidden, and View prints the fill amount only while it is
            // active.
            PowerBar = Make("PowerBar", GameUI.transform, default, typeof(RectTransform));
            PowerBar.SetActive(false);
            UIManager.powerBar = PowerBar;
            UIManager.powerFill = PowerFill = Img("PowerFill", PowerBar.transform);

            Set(UIManager, "winnerMsg", Winner = Text("WinnerMsg", WinCanvas.transform));
            // The background is a second text object that UIManager receives but the Arena keeps
            // no field for.
            Set(UIManager, "winnerMsgBackground", Text("WinnerMsgBackground", WinCanvas.transform));
            // Both team win screens start hidden under the win canvas.
            var blueWin = Make("BlueWinScreen", WinCanvas.transform, default, typeof(RectTransform));
            var redWin = Make("RedWinScreen", WinCanvas.transform, default, typeof(RectTransform));
            blueWin.SetActive(false);
            redWin.SetActive(false);
            Set(UIManager, "blueWinScreen", blueWin);
            Set(UIManager, "redWinScreen", redWin);

            // Hud walks the children of these containers for active CharacterFrame components, so
            // frames are reported only when they sit here.
            Set(UIManager, "blueTeamTransform", BluePortraits = Make("BluePortraits", GameUI.transform, default, typeof(RectTransform)).transform);
            Set(UIManager, "redTeamTransform", RedPortraits = Make("RedPortraits", GameUI.transform, default, typeof(RectTransform)).transform);
            // One frame prefab per team colour, built by Frame below.
            Set(UIManager, "blueFramePrefab", Frame("BlueFrame"));
            Set(UIManager, "redFramePrefab", Frame("RedFrame"));

            // The name-plate prefab carries a CanvasGroup and a WorldToScreenFollower, whose text
            // child and team colours are set here. UIManager receives the follower component, not
            // the GameObject.
            var name = Host.MarkPrefab(new GameObject("Name", typeof(RectTransform)));
            name.AddComponent<CanvasGroup>();
            var follower = name.AddComponent<WorldToScreenFollower>();
            Set(follower, "txtName", Text("Text", name.transform));
            Set(follower, "redTeamColor", Color.red);
            Set(follower, "blueTeamColor", Color.blue);
            Set(UIManager, "namePrefab", follower);

            // The HUD texts are kept on the Arena so Hud can read back what the game writes into
            // them.
            Set(UIManager, "matchTimerText", Timer = Text("MatchTimer", GameUI.transform));
            Set(UIManager, "suddenDeathText", SuddenDeath = Text("SuddenDeath", GameUI.transform));
            Set(UIManager, "redKnockoutText", RedKnockouts = Text("RedKnockouts", GameUI.transform));
            Set(UIManager, "blueKnockoutText", BlueKnockouts = Text("BlueKnockouts", GameUI.transform));
            Set(UIManager, "redFlagCaptureText", RedCaptures = Text("RedCaptures", GameUI.transform));
            Set(UIManager, "blueFlagCaptureText", BlueCaptures = Text("BlueCaptures", GameUI.transform));
        }

        static CharacterFrame Frame(string name)
        {
            // Builds a CharacterFrame prefab. The children must stay named "Name" and "Portrait":
            // Hud finds them with Transform.Find, and a null result would throw. "rectTranform" is
            // the field's name as written on CharacterFrame.
            var go = Host.MarkPrefab(new GameObject(name, typeof(RectTransform)));
            var frame = go.AddComponent<CharacterFrame>();
            Set(frame, "rectTranform", (RectTransform)go.transform);
            Set(frame, "background", Img("Background", go.transform));
            var portrait = Img("Portrait", go.transform);
            Set(frame, "portrait", portrait);
            Set(frame, "txtName", Text("Name", go.transform));
            // These are blank sprites told apart only by name. Hud prints the portrait sprite's
            // name in brackets, so a frame starts as [Idle].
            var faces = new Sprite[5];
            string[] names = { "Idle", "Poisoned", "Boosted", "Downed", "Flag" };
            for (int i = 0; i < faces.Length; i++) faces[i] = new Sprite { name = names[i] };
            Set(frame, "reactionSprites", faces);
            portrait.sprite = faces[0];   // the prefab shows the Idle face
            return frame;
        }

        void BuildControlPoint()
        {
            // Builds the control point: a trigger tagged "Capturable", 8 × 4 × 8 with its base on
            // the floor, a white material set under "_Color", and a CP_References object carrying
            // its UI.
            var cp = Make("ControlPoint");
            cp.tag = "Capturable";
            Box<BoxCollider>(cp, new Vector3(0, 2, 0), new Vector3(8, 4, 8), true);
            var material = new Material { name = "ControlPoint" };
            material.SetColor("_Color", Color.white);
            cp.AddComponent<MeshRenderer>().sharedMaterial = material;
            ControlPoint = cp.AddComponent<ControlPoint>();

            var canvas = MakeCanvas("CP_Canvas", cp.transform).transform;
            // CP_References is created with new rather than added as a component, and its members
            // are set by name. Each string below must therefore match one of its fields, or Set
            // throws MissingFieldException.
            var refs = CpReferences = new CP_References();
            foreach (var icon in new[] { "Icon_fox", "Icon_rabbit", "Icon_tree", "Icon_lock" }) Set(refs, icon, new Sprite { name = icon });
            // Nine images under the point's canvas, each named after the field it fills.
            foreach (var image in new[] { "Img_status", "Img_red_flip_progress", "Img_blue_flip_progress", "Img_red_progress", "Img_blue_progress",
                "Img_red_progress_background", "Img_blue_progress_background", "Img_overtime_progress_01", "Img_overtime_progress_02" })
                Set(refs, image, Img(image, canvas));
            Set(refs, "Flip_progress_background", Make("Flip_progress_background", canvas, default, typeof(RectTransform)));
            Set(refs, "Obj_Overtime", Make("Obj_Overtime", canvas, default, typeof(RectTransform)));
            // Hud reads Txt_progress_red and Txt_progress_blue back for its control figures.
            foreach (var text in new[] { "Txt_timer", "Txt_msg", "Txt_progress_red", "Txt_progress_blue" }) Set(refs, text, Text(text, canvas));
            Set(refs, "Color_red", Color.red);
            Set(refs, "Color_blue", Color.blue);
            Set(refs, "Color_neutral", Color.white);
            Set(ControlPoint, "References", refs);
        }

        void BuildFlags()
        {
            // Places two zones per team, red at x = -30 and blue at x = 30, each at z = 20 and z =
            // -20. Each flag starts at its team's first zone, the A one.
            CaptureTheFlag = Make("CaptureTheFlag").AddComponent<CaptureTheFlag>();
            RedZones = new[] { Zone("RedZoneA", Team.Red, new Vector3(-30, 0, 20)), Zone("RedZoneB", Team.Red, new Vector3(-30, 0, -20)) };
            BlueZones = new[] { Zone("BlueZoneA", Team.Blue, new Vector3(30, 0, 20)), Zone("BlueZoneB", Team.Blue, new Vector3(30, 0, -20)) };
            Set(CaptureTheFlag, "RedFlagZones", RedZones);
            Set(CaptureTheFlag, "BlueFlagZones", BlueZones);
            Set(CaptureTheFlag, "redFlag", RedFlag = MakeFlag("RedFlag", Team.Red, RedZones[0].transform.position));
            Set(CaptureTheFlag, "blueFlag", BlueFlag = MakeFlag("BlueFlag", Team.Blue, BlueZones[0].transform.position));
        }

        static FlagZone Zone(string name, Team team, Vector3 position)
        {
            // The zone is a 4 × 4 × 4 trigger with its base on the object's origin, given its team
            // through the non-public teamID field.
            var go = Make(name, null, position);
            Box<BoxCollider>(go, new Vector3(0, 2, 0), new Vector3(4, 4, 4), true);
            var zone = go.AddComponent<FlagZone>();
            Set(zone, "teamID", team);
            return zone;
        }

        static Flag MakeFlag(string name, Team team, Vector3 position)
        {
            var go = Make(name, null, position);
            go.tag = "Capturable";   // agents tell it of their knockout, as they tell the control point
            // A Rigidbody on the flag lets Unity raise trigger events against colliders that have
            // none; isKinematic keeps gravity and collisions from moving it.
            go.AddComponent<Rigidbody>().isKinematic = true;
            // Two triggers, both 3 m tall from the base: a 2 × 3 × 2 area on the flag itself and a
            // thin 0.2 × 3 × 0.2 pole on a child tagged "Pole". Both go into flag.Colliders.
            var area = Box<BoxCollider>(go, new Vector3(0, 1.5f, 0), new Vector3(2, 3, 2), true);
            var poleObject = Make("Pole", go.transform);
            poleObject.tag = "Pole";
            var pole = Box<BoxCollider>(poleObject, new Vector3(0, 1.5f, 0), new Vector3(0.2f, 3, 0.2f), true);
            // The Detectable and the Flag component carry the same team.
            var detectable = go.AddComponent<Detectable>();
            detectable.TeamID = team;
            detectable.Type = DetectableType.Flag;
            var flag = go.AddComponent<Flag>();
            flag.TeamID = team;
            // The progress bar and its background sit on a canvas under the flag.
            var canvas = MakeCanvas("FlagCanvas", go.transform).transform;
            var progress = Img("Progress", canvas);
            progress.fillAmount = 0.1f;   // the bar's empty end
            Set(flag, "img_progress", progress);
            Set(flag, "img_progress_background", Img("ProgressBackground", canvas));
            flag.Colliders = new Collider[] { area, pole };
            return flag;
        }

        void BuildPrefabs()
        {
            // The balls are built and registered first, because Player below loads them with
            // Resources.Load under these same paths. Registration must therefore come before
            // PlayerPrefab is built.
            RedBall = Ball("Prefab_Ball_Red", Team.Red);
            BlueBall = Ball("Prefab_Ball_Blue", Team.Blue);
            Host.RegisterResource("Prefabs/Prefab_Ball_Red", RedBall);
            Host.RegisterResource("Prefabs/Prefab_Ball_Blue", BlueBall);
            // Each TeamPrefabs builds its red version, then its blue one. Agents and dummies share
            // Agent and differ only in the Dummy component.
            AgentPrefab = new TeamPrefabs(team => Agent("Agent", team, false));
            DummyPrefab = new TeamPrefabs(team => Agent("Dummy", team, true));
            PlayerPrefab = new TeamPrefabs(Player);

            // The mushroom power-up is a 0.01 m trigger tagged "PowerUp", detectable as a
            // power-up, with two buffs each at ProcChance 1.
            Mushroom = Host.MarkPrefab(new GameObject("Mushroom"));
            Mushroom.tag = "PowerUp";
            Box<BoxCollider>(Mushroom, Vector3.zero, Vector3.one * 0.01f, true);
            Mushroom.AddComponent<Detectable>().Type = DetectableType.PowerUp;
            var powerUp = Mushroom.AddComponent<PowerUp>();
            Set(powerUp, "buffs", new[]
            {
                new BuffProc { Buff = BuffAsset(typeof(MushroomBuff), "Speed"), ProcChance = 1f },
                new BuffProc { Buff = BuffAsset(typeof(MushroomDeBuff), "Poison"), ProcChance = 1f }
            });
        }

        static Buff BuffAsset(Type type, string name)
        {
            // The buff asset is created at runtime from the given type, which must derive from
            // Buff or the cast throws. Every buff made here gets lifeTime 10 and the given
            // BuffName.
            var buff = (Buff)ScriptableObject.CreateInstance(type);
            Set(buff, "lifeTime", 10f);
            Set(buff, "BuffName", name);
            return buff;
        }

        static GameObject Ball(string name, Team team)
        {
            // A ball prefab: a sphere collider of radius 0.15, a Rigidbody left dynamic, the
            // "Ball" tag, and a Detectable carrying the team and the Ball type.
            var go = Host.MarkPrefab(new GameObject(name));
            go.tag = "Ball";
            go.AddComponent<SphereCollider>().radius = 0.15f;
            go.AddComponent<Rigidbody>();
            var detectable = go.AddComponent<Detectable>();
            detectable.TeamID = team;
            detectable.Type = DetectableType.Ball;
            go.AddComponent<Ball>();
            return go;
        }

        // What BaseAI, Agent, Ragdoll and FlagCarrier look up by name or type.
        static GameObject Agent(string name, Team team, bool dummy)
        {
            // Tag and layer are set before any child is made, so every child below inherits
            // AgentLayer.
            var go = Host.MarkPrefab(new GameObject(name));
            go.tag = "Agent";
            go.layer = AgentLayer;
            var body = go.AddComponent<CapsuleCollider>();
            // Centre 1.5 and height 3 put the capsule from y = 0 to 3, standing on the origin.
            body.center = new Vector3(0, 1.5f, 0); body.height = 3f;
            go.AddComponent<NavMeshAgent>();
            go.AddComponent<Detectable>().TeamID = team;
            // A single Throw state, half a second long, fired by the "Throw" trigger.
            Animator(go, new AnimatorState { name = "Throw", trigger = "Throw", length = 0.5f });
            var ball = Make("Ball", go.transform, new Vector3(0.4f, 2f, 0.3f));
            // The held-ball child starts hidden.
            ball.SetActive(false);
            var cone = Make("VisionCone", go.transform);
            cone.AddComponent<MeshFilter>();
            cone.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "VisionCone" };
            Make("FirePoint", go.transform, new Vector3(0, 2f, 0.9f));
            Make("NamePlatePos", go.transform, new Vector3(0, 3.5f, 0));
            // A RectTransform text with a Billboard component, 3.2 m up and 0.3 below
            // NamePlatePos.
            var tag = Make("NameTag", go.transform, new Vector3(0, 3.2f, 0), typeof(RectTransform));
            tag.AddComponent<TextMeshProUGUI>();
            tag.AddComponent<Billboard>();
            // Body adds the shared parts with the flag point 2 m up. Dummy goes on last, after all
            // other parts exist.
            Body(go, body, 2f);
            if (dummy) go.AddComponent<Dummy>();
            return go;
        }

        // The particle effects, the ragdoll with its pelvis and stun stars, and the flag point.
        static (Ragdoll, FlagCarrier) Body(GameObject go, Collider mainCollider, float flagHeight)
        {
            // The Speed and Poison effect children start inactive.
            foreach (var effect in new[] { "Speed", "Poison" })
            {
                var ps = Make(effect, go.transform);
                ps.AddComponent<ParticleSystem>();
                ps.SetActive(false);
            }
            // The pelvis is a solid 0.5 m box with a 10 kg Rigidbody, 1 m up. The stun stars
            // follow it and start hidden.
            var pelvis = Make("Pelvis", go.transform, new Vector3(0, 1f, 0));
            pelvis.AddComponent<Rigidbody>().mass = 10f;
            Box<BoxCollider>(pelvis, Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f), false);
            var stars = Make("StunStars", go.transform, new Vector3(0, 2.5f, 0));
            stars.AddComponent<StunStars>().followTarget = pelvis.transform;
            stars.SetActive(false);
            var ragdoll = go.AddComponent<Ragdoll>();
            // "mainColldier" is the field's name as written on Ragdoll. The collider passed in is
            // the capsule of the agent or the player.
            Set(ragdoll, "mainColldier", mainCollider);
            Set(ragdoll, "stars", stars);
            // The flag point sits half a metre behind the body (local -z) at flagHeight: 2 for
            // agents, 1.5 for the player.
            var flagPoint = Make("FlagPoint", go.transform, new Vector3(0, flagHeight, -0.5f));
            var carrier = go.AddComponent<FlagCarrier>();
            Set(carrier, "flagPoint", flagPoint.transform);
            // Both are returned so Player can wire them into its own fields; Agent discards them.
            return (ragdoll, carrier);
        }

        static GameObject Player(Team team)
        {
            var go = Host.MarkPrefab(new GameObject("Player"));
            // The player shares the "Agent" tag with agents but uses PlayerLayer, set before any
            // child so all children inherit layer 9.
            go.tag = "Agent";
            go.layer = PlayerLayer;
            // A CharacterController and a capsule collider, both centred 1 m up.
            var controller = go.AddComponent<CharacterController>();
            controller.center = new Vector3(0, 1, 0);
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0, 1, 0);
            // One NotifyStandup instance goes on the StandUp state.
            var standUp = ScriptableObject.CreateInstance<NotifyStandup>();
            // Throw raises the ThrowBall event at its end, and Dodge names StandUp as its next
            // state. StandUp has no trigger of its own.
            Animator(go,
                new AnimatorState { name = "WindUp", trigger = "WindUp", length = 0.3f },
                new AnimatorState { name = "Throw", trigger = "Throw", length = 0.3f, endEvent = "ThrowBall" },
                new AnimatorState { name = "Dodge", trigger = "Dodge", length = 0.3f, next = "StandUp" },
                new AnimatorState { name = "StandUp", length = 0.4f, behaviours = new StateMachineBehaviour[] { standUp } });
            go.AddComponent<Detectable>().TeamID = team;
            var ball = Make("Ball", go.transform, new Vector3(0.4f, 1.5f, 0.3f));
            ball.SetActive(false);
            // The throw point is 0.1 m above the held ball and 0.5 m in front of it.
            var throwPoint = Make("ThrowPoint", go.transform, new Vector3(0.4f, 1.6f, 0.8f));
            var cape = Make("Cape", go.transform, new Vector3(0, 1.5f, -0.3f));
            cape.SetActive(false);
            // Body gets the capsule, not the CharacterController, as the ragdoll's main collider.
            var (ragdoll, carrier) = Body(go, body, 1.5f);
            var player = go.AddComponent<Player>();
            // The team's ball prefab is picked by the resource path registered in BuildPrefabs.
            Set(player, "ballPrefab", team == Team.Red ? Resources.Load<GameObject>("Prefabs/Prefab_Ball_Red") : Resources.Load<GameObject>("Prefabs/Prefab_Ball_Blue"));
            Set(player, "ballObject", ball);
            Set(player, "throwPoint", throwPoint.transform);
            Set(player, "ragdoll", ragdoll);
            Set(player, "characterController", controller);
            Set(player, "flagCarrier", carrier);
            Set(player, "cape", cape);
            // The mask keeps everything except the player's own layer 9 and layer 2, Unity's
            // Ignore Raycast layer: ~(512 | 4) = ~516.
            Set(player, "aimMask", (LayerMask)~(1 << PlayerLayer | 1 << 2));
            return go;
        }
    }

    /// <summary>A prefab in a red and a blue version.</summary>
    public class TeamPrefabs
    {
        /// <summary>
        /// Red is built before Blue. For returns Blue for any team other than Red.
        /// </summary>
        public readonly GameObject Red, Blue;
        public TeamPrefabs(Func<Team, GameObject> make) { Red = make(Team.Red); Blue = make(Team.Blue); }
        public GameObject For(Team team) => team == Team.Red ? Red : Blue;
    }
}
