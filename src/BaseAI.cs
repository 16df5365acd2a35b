using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using TMPro;


namespace AIGame.Core
{
    [RequireComponent(typeof(NavMeshAgent))]
    [RequireComponent(typeof(Detectable))]
    public abstract class BaseAI : Agent
    {
        public enum StatType
        {
            Speed,
            VisionRange,
            ProjectileRange,
            ReloadSpeed,
            DodgeCooldown
        }
        /// <summary>
        /// Points spent so far against maxStatPoints; they only go up and are fixed once
        /// statsConfigured is set.
        /// </summary>
        private int allocatedPoints = 0;
        private int maxStatPoints = 20;
        private int maxMovementSpeed = 10;
        private float dodgeCooldownReduction = 0f;
        private bool statsConfigured = false;
        private float reloadSpeed = 0f;
        private readonly object statLock = new object();

        // Stats
        // Movement speed stat: units = "NavMesh units per second"
        // Stat values: 0–10 inclusive; max 20 points allocated
        private float movementSpeed = 1f;

        // Vision range (in meters)
        // Stat values: 0–10 inclusive; max 20 points allocated
        public float VisionRange { get; private set; } = 1f;
        // Working range of projectile (in meters)
        // Stat values: 0–10 inclusive; max 20 points allocated
        public float ProjectileRange { get; private set; } = 1f;

        // Horizontal vision cone angle (degrees). Default = 90.
        private float visionAngle = 90f;

        // Vertical view cone angle (degrees). Default = 60.
        private float verticalViewAngle = 60f;

        // Seconds between runs of Execute()
        // Default 0.5 sec. Prevents an AI from running Execute every frame.
        private float decisionInterval = 0.5f;

        private float eyeHeight;

        // How many segments are in your visual vision cone
        private int visionMeshSegments = 10;

        // How long before you can throw again
        private float reloadTime = 3f;
        // In order to throw you must first windup
        // during the windup you can be hit
        private float windupTime = 2f;
        // Timers used for reloading and windup
        private float timeSinceLastDecision;
        public bool IsReloading { get; private set; } = false;
        public bool IsThrowing { get; private set; } = false;

        // Game objects
        // Will hide once we throw
        // Can be hit if it's in our hands
        private GameObject visionConeObject;
        private int ownLayer;
        private GameObject blueProjectilePrefab;
        private GameObject redProjectilePrefab;
        private Transform firePoint;
        private GameObject ball;
        private Coroutine windupRoutine;
        private Coroutine throwRoutine;
        /// <summary>
        /// -1 means no throw is aimed at an ID.
        /// </summary>
        private int throwingTargetId = -1;
        private float minReloadTime = 0.5f;
        private float baseReloadTime = 3f;
        private Vector3 dodgeDirection;
        // Dodge = move quickly to new position with a cooldown
        private float dodgeDistance = 5f;
        private float dodgeDuration = 0.3f;
        private float dodgeCooldown = 10f;
        public bool IsDodging { get; private set; } = false;
        private float dodgeTimer;
        /// <summary>
        /// Starts far in the past so the first dodge is never blocked by the cooldown.
        /// </summary>
        private float lastDodgeTime = -999f;
        private Vector3 preDodgeFacing;
        private float postDodgeFaceDelay = 0.2f;   // recommended 0.1–0.35
        private float postDodgeTurnSpeed = 540f;   // degrees/sec
        private Coroutine restoreFacingRoutine;

        //event dispatchers
        protected event Action FriendlyEnterVision;
        protected event Action FriendlyExitVision;
        protected event Action EnemyEnterVision;
        protected event Action EnemyExitVision;
        protected event Action PowerUpEnterVision;
        protected event Action PowerUpExitVision;
        protected event Action VisibleFriendlyDeath;
        protected event Action<Ball> BallDetected;
        protected event Action<Team> FlagEnter;
        protected event Action<Team> FlagExit;
        public event Action Respawned;
        public event Action StartSpectate;
        public event Action EndSpectate;
        public event Action Death;
        protected event Action DodgeComplete;

        //Event handlers - raise "public" events for subscribers without directly exposing events
        private void OnFriendlyEnterVision() { try { FriendlyEnterVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in FriendlyEnterVision event: {e.Message}"); } }
        private void OnFriendlyExitVision() { try { FriendlyExitVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in FriendlyExitVision event: {e.Message}"); } }
        private void OnEnemyEnterVision() { try { EnemyEnterVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in EnemyEnterVision event: {e.Message}"); } }
        private void OnEnemyExitVision() { try { EnemyExitVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in EnemyExitVision event: {e.Message}"); } }
        private void OnPowerUpEnterVision() { try { PowerUpEnterVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in PowerUpEnterVision event: {e.Message}"); } }
        private void OnPowerUpExitVision() { try { PowerUpExitVision?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in PowerUpExitVision event: {e.Message}"); } }
        /// <summary>
        /// The thrower position is taken but not passed on to subscribers.
        /// </summary>
        private void OnVisibleFriendlyDeath(Vector3 origin) { try { VisibleFriendlyDeath?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in VisibleFriendlyDeath event: {e.Message}"); } }
        private void OnBallDetected(Ball ball) { try { BallDetected?.Invoke(ball); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in BallDetected event: {e.Message}"); } }
        private void OnFlagEnterVision(Team team) { try { FlagEnter?.Invoke(team); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in FlagEnter event: {e.Message}"); } }
        private void OnFlagExitVision(Team team) { try { FlagExit?.Invoke(team); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in FlagExit event: {e.Message}"); } }
        private void OnRespawn() { try { Respawned?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in Respawned event: {e.Message}"); } }
        internal void OnStartSpectate() { try { StartSpectate?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in StartSpectate event: {e.Message}"); } }
        internal void OnEndSpectate() { try { EndSpectate?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in EndSpectate event: {e.Message}"); } }
        private void OnDeath() { try { Death?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in Death event: {e.Message}"); } }
        private void OnDodgeComplete() { try { DodgeComplete?.Invoke(); } catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in DodgeComplete event: {e.Message}"); } }

        /// <summary>
        /// Every object within this AI's visual range.
        /// Updated during Update via OnVisionCheck
        /// </summary>
        private readonly HashSet<Agent> visibleAllies = new HashSet<Agent>();
        private readonly HashSet<Agent> visibleEnemies = new HashSet<Agent>();
        private readonly HashSet<PowerUp> visiblePowerUps = new HashSet<PowerUp>();
        private readonly HashSet<Flag> visibleFlags = new HashSet<Flag>();

        // Reusable buffers to avoid per-snapshot allocations.
        // Cleared and refilled each time a snapshot getter is called.
        private readonly List<PerceivedAgent> bufEnemies = new List<PerceivedAgent>(16);
        private readonly List<PerceivedAgent> bufAllies = new List<PerceivedAgent>(16);
        private readonly List<PerceivedPowerUp> bufPowerUps = new List<PerceivedPowerUp>(16);
        private readonly List<PerceivedFlag> bufFlags = new List<PerceivedFlag>(2);
        

        /// <summary>
        /// The current target this AI is walking towards.
        /// </summary>
        public PerceivedAgent? CurrentTarget { get; private set; }
        public bool HasTarget => CurrentTarget.HasValue;

        /// <summary>
        /// List of all captureable objects in range.
        /// </summary>
        private HashSet<ICaptureable> captureables = new HashSet<ICaptureable>();

        /// <summary>
        /// Renderer, mesh, and other components that are used to render
        /// the vision cone
        /// </summary>
        MeshFilter _visionMF;
        Mesh _visionMesh;
        MeshRenderer _visionRenderer;
        MaterialPropertyBlock _propBlock;
        private Animator animator;
        private Rigidbody[] bones;

        /// <summary>
        /// Static registry, filled and emptied by OnEnable and OnDisable; Die walks it to tell
        /// allies.
        /// </summary>
        private static readonly List<BaseAI> all = new List<BaseAI>();
        public static IReadOnlyList<BaseAI> All => all;

        /// <summary>
        /// A complete list of every name in the game.
        /// </summary>
        static List<string> Names = new List<string>()
        {
            // --- NINTENDO ---
            "Mario",
            "Luigi",
            "Princess Peach",
            "Bowser",
            "Yoshi",
            "Donkey Kong",
            "Diddy Kong",
            "Link",
            "Zelda",
            "Ganondorf",
            "Samus Aran",
            "Kirby",
            "Fox McCloud",
            "Falco Lombardi",

            // --- POKÉMON ---
            "Pikachu",
            "Charizard",
            "Mewtwo",
            "Jigglypuff",
            "Ash Ketchum",
            "Red", // Pokémon Trainer

            // --- SEGA ---
            "Sonic the Hedgehog",
            "Tails",
            "Knuckles",
            "Dr. Eggman",
            "Shadow the Hedgehog",

            // --- MICROSOFT / XBOX ---
            "Master Chief",
            "Cortana",
            "Arbiter",
            "Marcus Fenix",
            "Dom Santiago",

            // --- SONY / PLAYSTATION ---
            "Lara Croft",
            "Crash Bandicoot",
            "Dr. Neo Cortex",
            "Spyro the Dragon",

            // --- SQUARE ENIX / RPG ICONS ---
            "Cloud Strife",
            "Sephiroth",
            "Tifa Lockhart",
            "Aerith Gainsborough",
            "Barret Wallace",
            "Squall Leonhart",
            "Rinoa Heartilly",
            "Sora",
            "Riku",
            "Kairi",
            "Seifer",

            // --- KONAMI ---
            "Solid Snake",
            "Big Boss",
            "Raiden",
            "Revolver Ocelot",

            // --- NAUGHTY DOG ---
            "Nathan Drake",
            "Ellie",
            "Joel",

            // --- SANTA MONICA ---
            "Kratos",
            "Atreus",

            // --- WITCHER ---
            "Geralt of Rivia",
            "Ciri",
            "Yennefer",
            "Triss Merigold",

            // --- ROCKSTAR ---
            "Arthur Morgan",
            "John Marston",
            "Dutch van der Linde",
            "Trevor Philips",
            "Michael De Santa",
            "Franklin Clinton",
            "CJ",
            "Tommy Vercetti",
            "Niko Bellic",

            // --- ASSASSIN'S CREED ---
            "Ezio Auditore",
            "Altair Ibn-La'Ahad",
            "Connor Kenway",
            "Bayek",
            "Eivor",

            // --- MORTAL KOMBAT / FIGHTERS ---
            "Scorpion",
            "Sub-Zero",
            "Raiden",
            "Liu Kang",
            "Johnny Cage",
            "Ryu",
            "Ken Masters",
            "Chun-Li",
            "Guile",
            "M. Bison",

            // --- CAPCOM ---
            "Mega Man",
            "Proto Man",
            "Dr. Wily",

            // --- ARCADE ICONS ---
            "Pac-Man",
            "Ms. Pac-Man",
            "Q*bert",

            // --- PC GAMING MEMES ---
            "Gordon Freeman",
            "Alyx Vance",
            "GLaDOS",
            "Chell",
            "Steve",
            "Alex",
            "Sans",
            "Papyrus",
            "Cuphead",
            "Mugman"
        };

        /// <summary>
        /// Your name as it appears above your head
        /// </summary>
        private string myName;
        private bool isStrafing;
        private Ragdoll ragdoll;
        public string MyName
        {
            get
            {
                return myName;
            }
            set
            {
                // Clean input
                string nameFromParam = (value ?? string.Empty).Trim();

                // Trim excess
                if (nameFromParam.Length > 20)
                {
                    nameFromParam = nameFromParam.Substring(0, 20);
                }
                this.myName = nameFromParam;

                // nameTag can be null when Awake sets the first name, if there is no TMP_Text
                // child; the name is still kept.
                if (this.nameTag != null) this.nameTag.text = this.myName;
            }
        }

        /// <summary>
        /// Reference to the TMP text
        /// </summary>
        TMP_Text nameTag;

        /// <summary>
        /// The original flag that this AI flagcarrier is carrying. 
        /// </summary>
        protected FlagCarrier MyFlagCarrier { get; private set; }

        /// <summary>
        /// The navigation agent that moves this AI.
        /// </summary>
        public NavMeshAgent NavMeshAgent { get; private set; }

        /// <summary>
        /// Student AI entry point, called once after stats are configured.
        /// </summary>
        protected abstract void StartAI();

        /// <summary>
        /// Student AI allocates its stat points here.
        /// </summary>
        protected abstract void ConfigureStats();

        /// <summary>
        /// Student AI decision logic, called every decision interval.
        /// </summary>
        protected abstract void ExecuteAI();

        internal override void Awake()
        {
            base.Awake();
            nameTag = GetComponentInChildren<TMP_Text>();
            // Copy original layer for use in raycasting later
            ownLayer = gameObject.layer;
            if (ragdoll == null) ragdoll = GetComponent<Ragdoll>();
            if (NavMeshAgent == null) NavMeshAgent = GetComponent<NavMeshAgent>();
            if (animator == null) animator = GetComponent<Animator>();
            bones = GetComponentsInChildren<Rigidbody>();
            // This sets the starting speed; each Speed allocation sets it again.
            NavMeshAgent.speed = movementSpeed;
            Transform ballTrans = GetComponentsInChildren<Transform>(includeInactive: true)
                .FirstOrDefault(t => t.name == "Ball");
            if (ballTrans != null)
            {
                ball = ballTrans.gameObject;
            }
            Transform visionConeTransform = transform.Find("VisionCone");
            if (visionConeTransform != null)
            {
                visionConeObject = visionConeTransform.gameObject;
            }
            firePoint = GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "FirePoint");
            redProjectilePrefab = Resources.Load<GameObject>("Prefabs/Prefab_Ball_Red");
            blueProjectilePrefab = Resources.Load<GameObject>("Prefabs/Prefab_Ball_Blue");
            // Since this is a character, set the type accordingly in Detectable
            MyDetectable.Type = DetectableType.AI;
            if (MyDetectable == null) Debug.LogWarning(name + " has no Detectable component!");
            MyFlagCarrier = GetComponent<FlagCarrier>();
            if (MyFlagCarrier == null) Debug.LogWarning(name + " has no Flagcarrier component!");
            MyName = SetName();
        }

        void Start()
        {
            try
            {
                // Stats are configured before StartAI, so StartAI already sees the final values.
                ConfigureStats();
            }
            catch (NullReferenceException e)
            {
                Debug.LogWarning($"[{gameObject.name}] NullReferenceException in ConfigureStats(): {e.Message}\n" +
                              $"Student AI should check for null values before accessing objects.\nStack Trace: {e.StackTrace}");
            }
            catch (IndexOutOfRangeException e)
            {
                Debug.LogWarning($"[{gameObject.name}] IndexOutOfRangeException in ConfigureStats(): {e.Message}\n" +
                              $"Student AI should check list/array bounds before accessing elements.\nStack Trace: {e.StackTrace}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{gameObject.name}] Unexpected exception in ConfigureStats(): {e.Message}\nStack Trace: {e.StackTrace}");
            }

            // Allocation is closed right after ConfigureStats returns, even if it threw, so
            // AllocateStat fails from here on.
            lock (statLock)
            {
                statsConfigured = true; // LOCK stat allocation
            }

            // AllocateStat never lets the total pass the maximum, so this is only a second check
            // and only logs.
            if (allocatedPoints > maxStatPoints)
            {
                Debug.LogWarning(
                    $"[{name}] CHEAT DETECTED: Allocated " +
                    $"{allocatedPoints}/{maxStatPoints} stat points!"
                );
            }
            // Eye height depends on team and is used for vision, throw origin and the cone. Any
            // other team gets the Blue value.
            if (MyDetectable.TeamID == Team.Red)
            {
                eyeHeight = 3f;
            }
            else if (MyDetectable.TeamID == Team.Blue)
            {
                eyeHeight = 2.5f;
            }
            else
            {
                eyeHeight = 2.5f;
            }

            if (visionConeObject != null)
            {
                // Reuse an existing MeshFilter or add one if missing
                _visionMF = visionConeObject.TryGetComponent(out MeshFilter filter) ? filter :
                            visionConeObject.AddComponent<MeshFilter>();

                // Reuse the MeshRenderer and make a private material instance
                _visionRenderer = visionConeObject.TryGetComponent(out MeshRenderer meshRenderer) ? meshRenderer :
                                  visionConeObject.AddComponent<MeshRenderer>();
                // Copying the shared material keeps cone changes from reaching other agents or the
                // asset.
                var m = new Material(_visionRenderer.sharedMaterial); // avoid touching shared asset
                _visionRenderer.material = m;                          // creates an instance

                // MaterialPropertyBlock to avoid changing materials every frame
                _propBlock = new MaterialPropertyBlock();

                // Create a mesh instance for this agent
                _visionMesh = new Mesh { name = "VisionConeMesh_" + name };
                _visionMF.mesh = _visionMesh;  // each agent has its own Mesh
            }

            // Setting the current spot as the destination starts the agent stopped, with
            // updateRotation on.
            MoveTo(transform.position);

            try
            {
                StartAI();
            }
            catch (NullReferenceException e)
            {
                Debug.LogWarning($"[{gameObject.name}] NullReferenceException in StartAI(): {e.Message}\n" +
                              $"Student AI should check for null values before accessing objects.\nStack Trace: {e.StackTrace}");
            }
            catch (IndexOutOfRangeException e)
            {
                Debug.LogWarning($"[{gameObject.name}] IndexOutOfRangeException in StartAI(): {e.Message}\n" +
                              $"Student AI should check list/array bounds before accessing elements.\nStack Trace: {e.StackTrace}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{gameObject.name}] Unexpected exception in StartAI(): {e.Message}\nStack Trace: {e.StackTrace}");
            }
        }

        internal override void Update()
        {
            // Nothing runs before the game starts, including the base update, the vision cone and
            // animation.
            if (!GameManager.Instance.GameStarted) return;
            base.Update();
            UpdateVisionCone();
            UpdateAnimation();
            HandleDodge(); // will early-return if not dodging

            // Decisions stop while the agent is off the NavMesh or disabled, which covers dodges
            // and death. The decision timer does not advance then either.
            if (!NavMeshAgent.enabled || !NavMeshAgent.isOnNavMesh) return;
            timeSinceLastDecision += Time.deltaTime;
            if (timeSinceLastDecision >= decisionInterval)
            {
                // The timer is reset to zero, not reduced by the interval, so a long frame pushes
                // later decisions back instead of catching up.
                timeSinceLastDecision = 0f;
                Execute();
            }
        }

        /// <summary>
        /// Handle spectator mode. Show vision cone during spectating
        /// </summary>
        /// <param name="show"></param>
        internal void ShowVisionCone(bool show)
        {
            if (visionConeObject != null) visionConeObject.SetActive(show);
        }

        /// <summary>
        /// Add to the global AI register list
        /// </summary>
        void OnEnable()
        {
            // The check prevents adding the same agent twice after it is disabled and enabled
            // again.
            if (!all.Contains(this))
            {
                all.Add(this);
            }
        }

        /// <summary>
        /// Remove from the global AI register list 
        /// </summary>
        void OnDisable()
        {
            all.Remove(this);
        }

        /// <summary>
        /// Execute() is the entry to Student AI.
        /// It is called from Update() once every decision interval.
        /// </summary>
        private void Execute()
        {
            if (!IsAlive)
            {
                NavMeshAgent.enabled = false;
                return;
            }
            // Destroyed Unity objects compare equal to null, so this clears entries whose objects
            // were destroyed without an exit check.
            visibleEnemies.RemoveWhere(e => e == null);
            visibleAllies.RemoveWhere(a => a == null);
            visiblePowerUps.RemoveWhere(p => p == null);
            visibleFlags.RemoveWhere(f => f == null);
            var enemiesNow = GetVisibleEnemiesSnapshot();

            // Keep current target only if it's in this frame's visible set
            if (CurrentTarget.HasValue)
            {
                int cid = CurrentTarget.Value.Id;
                PerceivedAgent? keep = null;
                for (int i = 0; i < enemiesNow.Count; i++)
                    if (enemiesNow[i].Id == cid) { keep = enemiesNow[i]; break; }

                // Putting the fresh copy back updates Position and Frame to this frame, which
                // ThrowBallAt requires.
                if (keep.HasValue) SetTarget(keep.Value);
                else SetTarget(null);
            }
            try
            {
                ExecuteAI();
            }
            catch (NullReferenceException e)
            {
                Debug.LogWarning($"[{gameObject.name}] NullReferenceException in ExecuteAI(): {e.Message}\n" +
                              $"Student AI should check for null values before accessing objects.\nStack Trace: {e.StackTrace}");
            }
            catch (IndexOutOfRangeException e)
            {
                Debug.LogWarning($"[{gameObject.name}] IndexOutOfRangeException in ExecuteAI(): {e.Message}\n" +
                              $"Student AI should check list/array bounds before accessing elements.\nStack Trace: {e.StackTrace}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{gameObject.name}] Unexpected exception in ExecuteAI(): {e.Message}\nStack Trace: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Select a name at random from the list of names above.
        /// </summary>
        /// <returns>
        /// The randomly selected name.
        /// </returns>
        protected virtual string SetName()
        {
            if (Names == null || Names.Count == 0) return "Player";
            int lastIndex = Names.Count - 1;
            // Names are taken without putting them back: each agent removes one from the shared
            // static list, and after the list runs out every agent gets "Player". The list is not
            // refilled between matches in the same domain.
            int randomIndex = UnityEngine.Random.Range(0, Names.Count);
            string selectedName = Names[randomIndex];
            // Swap position with the last element as an optimization to remove  item
            Names[randomIndex] = Names[lastIndex];
            Names.RemoveAt(lastIndex);
            return selectedName;
        }

        /// <summary>
        /// Called before the match begins, AIs are allowed to allocate stat points.
        /// </summary>
        /// <param name="stat">The stat used by the AI</param>
        /// <param name="value">The CEILING of the stat (e.g.: value of 0.2 = cost of 1)</param>
        /// <returns></returns>
        protected bool AllocateStat(StatType stat, float value)
        {
            lock (statLock)
            {
                if (statsConfigured)
                {
                    Debug.LogError(
                        $"[{name}] CHEAT ATTEMPT: Cannot allocate stats after configuration phase!"
                    );
                    return false;
                }

                // Cost is the ceiling of the requested value, so 0.2 costs 1 point and 2.5 costs
                // 3; the stat still grows by the raw value, not by the cost.
                int cost = Mathf.CeilToInt(value);
                // The budget check, which also refuses a negative value, runs before any stat
                // changes, so a rejected call leaves both the points and the stats as they were.
                if (value < 0 || allocatedPoints + cost > maxStatPoints)
                {
                    Debug.LogError(
                        $"[{name}] CHEAT ATTEMPT: Stat allocation failed: " +
                        $"{allocatedPoints + cost}/{maxStatPoints}"
                    );
                    return false;
                }

                allocatedPoints += cost;

                switch (stat)
                {
                    case StatType.Speed:
                        movementSpeed += value;
                        // Speed is capped at maxMovementSpeed after adding, so points spent above
                        // the cap are still charged.
                        movementSpeed = Mathf.Min(movementSpeed, maxMovementSpeed);
                        NavMeshAgent.speed = movementSpeed;
                        break;

                    case StatType.VisionRange:
                        // Vision grows by ten metres per unit of value on top of the starting 1.
                        // Example: a value of 3 costs 3 points and gives 31 metres.
                        VisionRange += value * 10f;
                        break;

                    case StatType.ProjectileRange:
                        ProjectileRange += value * 10f;
                        break;
                    case StatType.ReloadSpeed:
                        // Reload grows by the whole-point cost, not the raw value. Example: 10
                        // points gives 3 - 10 * 0.1 = 2 seconds; the 0.5 second floor would need
                        // 25 points, more than the 20 point budget.
                        reloadSpeed += cost; // unit = 1 per unit
                        reloadTime = Mathf.Max(baseReloadTime - reloadSpeed * 0.1f, minReloadTime);
                        break;
                    case StatType.DodgeCooldown:
                        dodgeCooldownReduction += cost; // unit = 1 per unit
                        // Each point removes one second from a 10 second base, floored at 5, so
                        // any points past the fifth are spent for nothing.
                        dodgeCooldown = Mathf.Max(10f - dodgeCooldownReduction, 5f);
                        break;
                }

                return true;
            }
        }
        void UpdateAnimation()
        {
            // desired world-space movement intent (not actual velocity)
            Vector3 vWorld = NavMeshAgent.velocity; // or desiredVelocity for smoother input
            Vector3 vLocal = transform.InverseTransformDirection(vWorld);

            Vector2 dirNorm = new Vector2(vLocal.x, vLocal.z);
            float mag = dirNorm.magnitude;

            if (mag > 0.01f)
                dirNorm.Normalize();

            // Speed is sent as a fraction of the cap times two, so the Animator parameter runs
            // from 0 to 2 at the 10 unit cap.
            float speed01 = (mag / maxMovementSpeed) * 2;

            animator.SetFloat("Direction", dirNorm.x);
            // While strafing, Speed is held at 0 so the Animator uses Direction alone for sideways
            // movement.
            if (!isStrafing) animator.SetFloat("Speed", speed01);
            else animator.SetFloat("Speed", 0f);
        }

        /// <summary>
        /// Called by the vision system.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="canSee"></param>
        internal void OnVisionCheck(Detectable entity, bool canSee)
        {
            // Guards
            if (entity == null) return;

            // Ball?
            if (entity.Type == DetectableType.Ball)
            {
                if (canSee)
                {
                    Ball ball = entity.GetComponent<Ball>();
                    // Balls from this agent's own team are ignored; Parent must be set, as Throw
                    // does, or this line throws.
                    if (ball != null && ball.Parent.TeamID != this.MyDetectable.TeamID)
                    {
                        OnBallDetected(ball);
                    }
                }

                return; // nothing else to evaluate
            }

            // PowerUp?
            if (entity.Type == DetectableType.PowerUp)
            {
                PowerUp powerUp = entity.GetComponent<PowerUp>();
                if (canSee && powerUp != null && !visiblePowerUps.Contains(powerUp))
                {
                    visiblePowerUps.Add(powerUp);
                    OnPowerUpEnterVision();
                }
                else if (!canSee && visiblePowerUps.Contains(powerUp))
                {
                    visiblePowerUps.Remove(powerUp);
                    OnPowerUpExitVision();
                }

                return; // nothing else to evaluate
            }

            // Flag?
            if (entity.Type == DetectableType.Flag)
            {
                Flag flag = entity.GetComponent<Flag>();
                if (canSee && flag != null && !visibleFlags.Contains(flag))
                {
                    visibleFlags.Add(flag);
                    OnFlagEnterVision(flag.TeamID);
                }
                else if (!canSee && visibleFlags.Contains(flag))
                {
                    visibleFlags.Remove(flag);
                    OnFlagExitVision(flag.TeamID);
                }
                return; // nothing else to evaluate
            }

            // Else?, there must be a character...
            if (!entity.TryGetComponent<Agent>(out var agent)) return;

            // Dead agents shouldn’t be kept in vision sets: force-remove and fire exits
            if (!agent.IsAlive)
            {
                if (visibleAllies.Remove(agent)) OnFriendlyExitVision();
                if (visibleEnemies.Remove(agent)) OnEnemyExitVision();
                return;
            }

            if (canSee)
            {
                if (agent.MyDetectable.TeamID == this.MyDetectable.TeamID)
                {
                    // HashSet.Add returns false for an agent already present, so the enter event
                    // fires only once for each entry.
                    if (visibleAllies.Add(agent)) OnFriendlyEnterVision();
                }
                else
                {
                    if (visibleEnemies.Add(agent)) OnEnemyEnterVision();
                }
            }
            else
            {
                if (agent.MyDetectable.TeamID == this.MyDetectable.TeamID)
                {
                    if (visibleAllies.Remove(agent)) OnFriendlyExitVision();
                }
                else
                {
                    if (visibleEnemies.Remove(agent)) OnEnemyExitVision();
                }
            }
        }

        /// <summary>
        /// Generate and update the mesh for the cone (which is attached)
        /// </summary>
        private void UpdateVisionCone()
        {
            if (_visionMesh == null || visionConeObject == null || !visionConeObject.activeSelf) return;

            // Origin at eyes (world)
            Vector3 originWS = transform.position + Vector3.up * eyeHeight;

            // Angular range and segment math
            float halfAngle = visionAngle * 0.5f;                  // half of visionAngle around forward (+Z in local)
            // At least 3 segments, so a setting of 0 or less still makes a visible fan.
            int segments = Mathf.Max(3, visionMeshSegments);
            int vertexCount = segments + 2;                        // origin + (segments+1) boundary points
            int triCount = segments;                               // one triangle per segment

            // Arrays are tiny and cheap to allocate; reuse if you prefer
            var verts = new Vector3[vertexCount];
            var tris = new int[triCount * 3];

            // Local origin for the mesh is at (0,0,0) of the cone GameObject
            verts[0] = Vector3.zero;

            // Raycast each boundary and clamp in local space
            for (int i = 0; i <= segments; i++)
            {
                // The loop runs segments + 1 times, so both edges of the cone get a vertex.
                // Example: 10 segments give 11 edge points and 12 vertices.
                float t = i / (float)segments;
                float deg = -halfAngle + visionAngle * t;          // run -halfAngle..+halfAngle

                // Ray direction in WORLD for this segment
                Vector3 dirLocal = new Vector3(Mathf.Sin(Mathf.Deg2Rad * deg), 0f, Mathf.Cos(Mathf.Deg2Rad * deg));
                Vector3 dirWorld = transform.rotation * dirLocal;  // rotate local ray into world

                // Raycast; ignore colliders to your liking with a layer mask / filter
                if (Physics.Raycast(originWS, dirWorld, out var hit, VisionRange))
                {
                    // Convert hit distance back into LOCAL space (so mesh follows the cone's transform)
                    verts[i + 1] = transform.InverseTransformDirection(dirWorld) * hit.distance;
                }
                else
                {
                    verts[i + 1] = dirLocal * VisionRange;         // no hit → full range boundary
                }
            }

            // Triangles: (0 → i → i+1)
            for (int i = 0; i < segments; i++)
            {
                int b = i * 3;
                tris[b + 0] = 0;
                tris[b + 1] = i + 1;
                tris[b + 2] = i + 2;
            }

            // Apply
            _visionMesh.Clear();       // faster than destroy/create
            _visionMesh.vertices = verts;
            _visionMesh.triangles = tris;
            _visionMesh.RecalculateNormals();

            // Keep at eye height and rotate with the agent
            visionConeObject.transform.position = originWS + Vector3.up * 0.01f;
            visionConeObject.transform.rotation = transform.rotation;
            // The local rotation is reset after the world rotation is set; the cone matches the
            // agent only because it is a child of the agent.
            visionConeObject.transform.localRotation = Quaternion.identity;
            visionConeObject.transform.localScale = Vector3.one;
            // Dividing by the parent's X scale keeps the mesh at world size, assuming the agent is
            // scaled the same on every axis.
            float inverseParentScale = 1f / transform.lossyScale.x;
            visionConeObject.transform.localScale *= inverseParentScale;

            // Update shader radius for your outline/fade using a property block
            _visionRenderer.GetPropertyBlock(_propBlock);
            _propBlock.SetFloat("_VisionRange", VisionRange);
            _visionRenderer.SetPropertyBlock(_propBlock);
        }


        /// <summary>
        /// Can I see this target right now?
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool CanSeeTarget(Detectable target)
        {
            Vector3 originWS = transform.position + Vector3.up * eyeHeight;
            // The target's eye point uses this agent's eye height. Red and Blue have different
            // heights, so the vertical test sees a small tilt between teams.
            Vector3 targetPoint = target.transform.position + Vector3.up * eyeHeight;
            Vector3 toT = targetPoint - originWS;
            float dist = toT.magnitude;

            // 1) Range test
            if (dist > VisionRange)
                return false;

            // 2) Horizontal FOV test
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // A target straight above or below normalizes to zero; Angle then returns 0 and the
            // horizontal test passes.
            Vector3 toTargetH = Vector3.ProjectOnPlane(toT, Vector3.up).normalized;
            if (Vector3.Angle(forward, toTargetH) > visionAngle * 0.5f)
                return false;

            // 3) Vertical FOV test
            if (Vector3.Angle(toT.normalized, toTargetH) > verticalViewAngle * 0.5f)
                return false;

            // 4) Line-of-sight test
            LayerMask mask = ~(1 << ownLayer);
            if (Physics.Raycast(originWS, toT.normalized, out RaycastHit hit, dist, mask))
            {
                // Any hit that is not part of the target blocks sight, including allies, balls and
                // other agents.
                if (!hit.collider.transform.IsChildOf(target.transform))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Return snapshot of all AIs visible to this AI.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<PerceivedAgent> GetVisibleEnemiesSnapshot()
        {
            bufEnemies.Clear();
            int now = Time.frameCount;

            foreach (var a in visibleEnemies)
            {
                if (a == null) continue;
                if (!a.IsAlive) continue;
                bufEnemies.Add(new PerceivedAgent(a.AgentID, a.transform.position, now));
            }

            // ToArray gives the caller a copy, so a snapshot stays valid after the shared buffer
            // is cleared on the next call. It does allocate each call.
            return bufEnemies.ToArray();
        }

        /// <summary>
        /// Return snapshot of all AIs that are on this AI's team.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<PerceivedAgent> GetVisibleAlliesSnapshot()
        {
            bufAllies.Clear();
            int now = Time.frameCount;

            foreach (var a in visibleAllies)
            {
                if (a == null) continue;
                if (!a.IsAlive) continue;
                bufAllies.Add(new PerceivedAgent(a.AgentID, a.transform.position, now));
            }

            return bufAllies.ToArray();
        }

        /// <summary>
        /// Return snapshot of all PowerUps visible to this AI.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<PerceivedPowerUp> GetVisiblePowerUpsSnapshot()
        {
            bufPowerUps.Clear();
            int now = Time.frameCount;

            foreach (var p in visiblePowerUps)
            {
                if (p == null) continue;
                bufPowerUps.Add(new PerceivedPowerUp(p.PowerUpID, p.transform.position, now));
            }

            return bufPowerUps.ToArray();
        }

        /// <summary>
        /// Return snapshot of all flags visible to this AI.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<PerceivedFlag> GetVisibleFlagsSnapShot()
        {
            bufFlags.Clear();
            int now = Time.frameCount;

            foreach (var f in visibleFlags)
            {
                if (f == null) continue;
                bufFlags.Add(new PerceivedFlag(f.transform.position, f.TeamID, now));
            }

            return bufFlags.ToArray();
        }

        /// <summary>
        /// Have the AI check whether it has a target.
        /// If nothing, then default, else, it has a target and you can control that.
        /// </summary>
        /// <returns></returns>
        public bool TryGetTarget(out PerceivedAgent target)
        {
            if (CurrentTarget.HasValue)
            {
                target = CurrentTarget.Value;
                return true;
            }
            target = default;
            return false;
        }

        /// <summary>
        /// Refresh the current target with this frame's data, or clear it if no longer visible.
        /// </summary>
        /// <returns></returns>
        public bool RefreshTarget()
        {
            if (!CurrentTarget.HasValue) return false;

            int id = CurrentTarget.Value.Id;

            // Try to find the same agent this frame
            if (TryGetVisibleEnemyById(id, out var latest))
            {
                SetTarget(latest);   // fresh Position & Frame
                return true;
            }

            // Not visible now
            RemoveTarget();
            return false;
        }

        /// <summary>
        /// In code, NOT recommended.
        /// Set the target directly
        /// </summary>
        /// <param name="target"></param>
        protected void SetTarget(PerceivedAgent? target)
        {
            CurrentTarget = target;
        }
        /// <summary>
        /// Refreshing ensures compatibility with student AI.
        /// Acquires new target if there is none,
        /// Compatibility with AI that stores an ID
        /// </summary>
        /// <returns></returns>
        public void RefreshOrAcquireTarget()
        {
            var list = GetVisibleEnemiesSnapshot();
            if (list.Count == 0) { RemoveTarget(); return; }

            if (CurrentTarget.HasValue)
            {
                int id = CurrentTarget.Value.Id;
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Id == id)
                    {
                        CurrentTarget = list[i];
                        return;
                    }
            }
            // The first live enemy in HashSet order is picked, which is not the nearest.
            CurrentTarget = list[0]; // pick first, or choose by custom criteria
        }

        /// <summary>
        /// Tries to set a target by ID, If student AI only stores an ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool TrySetTargetById(int id)
        {
            // Zero and negative IDs are refused without looking; -1 is the unset value for
            // throwingTargetId.
            if (id <= 0) return false;
            var list = GetVisibleEnemiesSnapshot();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id)
                {
                    CurrentTarget = list[i];
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Tries to get an agent by the given ID,
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pa"></param>
        /// <returns></returns>
        public bool TryGetVisibleEnemyById(int id, out PerceivedAgent pa)
        {
            var list = GetVisibleEnemiesSnapshot();
            for (int i = 0; i < list.Count; i++)
                if (list[i].Id == id)
                {
                    pa = list[i];
                    return true;
                }
            pa = default;
            return false;
        }

        /// <summary>
        /// Null out the currently targeted agent.
        /// </summary>
        public void RemoveTarget()
        {
            CurrentTarget = null;
        }

        /// <summary>
        /// Try to throw the ball at a specific target
        /// </summary>
        /// <param name="targetWorldPos"></param>
        private void TryThrowAtTarget(Vector3 targetWorldPos)
        {
            if (!TryThrow()) return;
            IsThrowing = true;
            throwingTargetId = -1;
            windupRoutine = StartCoroutine(WindupRoutine(targetWorldPos));
        }

        /// <summary>
        /// Try to throw the ball at a specific target by ID
        /// </summary>
        /// <param name="targetId"></param>
        private void TryThrowAtTargetId(int targetId)
        {
            if (!TryThrow()) return;
            IsThrowing = true;
            throwingTargetId = targetId;
            windupRoutine = StartCoroutine(WindupRoutineForTarget(targetId));
        }

        /// <summary>
        /// If not throwing or reloading, then we can perform a throw
        /// </summary>
        /// <returns></returns>
        private bool TryThrow()
        {
            // IsThrowing is set by the callers right after this returns true; it stays set until
            // OnThrowAnimationComplete.
            if (IsThrowing || IsReloading) return false;
            return true;
        }

        IEnumerator ReloadRoutine()
        {
            IsReloading = true;
            yield return new WaitForSeconds(reloadTime);
            IsReloading = false;
        }

        /// <summary>
        /// Toggle ball prop, play WindUp animation, then wait.
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        IEnumerator WindupRoutine(Vector3 target)
        {
            animator.SetTrigger("WindUp");
            if (ball != null)
            {
                ball.SetActive(true);
            }
            yield return new WaitForSeconds(windupTime);
            // Yielding the nested coroutine makes the ball hide and the reload start only after
            // the throw animation ends.
            yield return throwRoutine = StartCoroutine(ThrowRoutine(target));
            if (ball != null)
            {
                ball.SetActive(false);
            }
            OnThrowAnimationComplete();
        }

        IEnumerator WindupRoutineForTarget(int targetId)
        {
            animator.SetTrigger("WindUp");
            if (ball != null)
            {
                ball.SetActive(true);
            }
            yield return new WaitForSeconds(windupTime);
            yield return throwRoutine = StartCoroutine(ThrowRoutineForTarget(targetId));
            if (ball != null)
            {
                ball.SetActive(false);
            }
            OnThrowAnimationComplete();
        }

        /// <summary>
        /// Play throw anim and wait for it to finish
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        IEnumerator ThrowRoutine(Vector3 target)
        {
            animator.SetTrigger("Throw");
            Throw(target);
            while (true)
            {
                var state = animator.GetCurrentAnimatorStateInfo(0);
                // Ends at once if the Animator has not switched to the Throw state yet, so this
                // wait can finish on the same frame as the trigger.
                if (!state.IsName("Throw"))
                {
                    yield break;
                }
                if (state.normalizedTime >= 1f)
                {
                    yield break;
                }

                yield return null;
            }
        }

        IEnumerator ThrowRoutineForTarget(int targetId)
        {
            animator.SetTrigger("Throw");
            // The target's position is read again when the release happens, after the windup, so a
            // target that moved is hit where it is now and not where it was picked.
            if (TryGetVisibleEnemyById(targetId, out var pa))
            {
                Throw(pa.Position);
            }
            else
            {
                // If not visible right now, fall back to last known target position
                if (TryGetTarget(out var ct) && ct.Id == targetId)
                {
                    Throw(ct.Position);
                }
                // else: target not visible and not current → skip
            }
            while (true)
            {
                var state = animator.GetCurrentAnimatorStateInfo(0);
                if (!state.IsName("Throw"))
                {
                    yield break;
                }
                if (state.normalizedTime >= 1f)
                {
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Reset throwing bools, start reload routine
        /// </summary>
        void OnThrowAnimationComplete()
        {
            IsThrowing = false;
            throwingTargetId = -1;
            // Reload starts only after the whole windup and throw, so the time between throws is
            // windupTime plus the animation plus reloadTime.
            StartCoroutine(ReloadRoutine());
        }

        /// <summary>
        /// Create ball prefab and throw it at the specified location
        /// </summary>
        private void Throw(Vector3 target)
        {
            if (!IsAlive) return;
            // A throw that reaches this point during a dodge is dropped. The windup, throw
            // animation and reload still run, so the shot is lost.
            if (IsDodging) return;

            Vector3 origin = firePoint != null ? firePoint.position
               : transform.position + Vector3.up * eyeHeight;

            // The height difference is dropped, so the speed comes from flat distance only and the
            // ball lands near the target's height only when thrower and target stand level.
            Vector3 toTarget = target - origin;
            toTarget.y = 0f;
            float distance = toTarget.magnitude;
            // When the target sits on the fire point, the throw goes straight ahead instead of
            // dividing by near zero.
            Vector3 dir = (distance > 1e-3f) ? toTarget / distance : transform.forward;

            // Clamp horizontal distance to range
            float horizontal = Mathf.Min(distance, ProjectileRange);

            // Projectile physics (10 degree launch angle. Range uses sin(2θ))
            float g = -Physics.gravity.y;                   // positive gravity mag
            float theta = 10f * Mathf.Deg2Rad;              // theta
            float sin2t = Mathf.Sin(2f * theta);            // sin(2θ)
            sin2t = Mathf.Max(sin2t, 0.01f);                // safety
            float speed = Mathf.Sqrt(horizontal * g / sin2t);

            // Launch vector = ball trajectory
            Vector3 launchDir = dir * Mathf.Cos(theta) + Vector3.up * Mathf.Sin(theta);

            // Instantiate prefab
            var prefab = MyDetectable.TeamID == Team.Red ? redProjectilePrefab : blueProjectilePrefab;
            GameObject proj = Instantiate(prefab, origin, Quaternion.LookRotation(launchDir));

            // Set parent detectable (yourself)
            var b = proj.GetComponent<Ball>();
            if (b != null) b.Parent = MyDetectable;

            if (proj.TryGetComponent<Rigidbody>(out var rb))
            {
                // Use gravity for natural arc
                rb.useGravity = true;
                // VelocityChange ignores the ball's mass, so the speed worked out above is the
                // speed the ball leaves with.
                rb.AddForce(launchDir * speed, ForceMode.VelocityChange);
            }
            else
            {
                Debug.LogWarning("Projectile prefab needs a Rigidbody!");
            }
        }

        /// <summary>
        /// Called externally (before we want to throw a ball) and basically performs
        /// all of the windup, throw and reload animations on it's own.
        /// </summary>
        /// <param name="target"></param>
        public bool ThrowBallAt(PerceivedAgent target)
        {
            // Only a snapshot taken this frame is accepted, so callers must read it again every
            // frame before throwing.
            if (target.Frame != Time.frameCount) return false; // IF - stale
            if (!TryGetVisibleEnemyById(target.Id, out var pa)) return false; // IF - not visible ... 
            if (!IsAlive || IsDodging) return false; // IF - can't do this right now
            if (!TryThrow()) return false; // IF - reloading, already throwing
            if (redProjectilePrefab == null || blueProjectilePrefab == null) return false; // IF - prefab not found
            // The turn happens at once, before the windup. Throw later aims by position, not by
            // facing.
            FaceTarget(pa.Position); // turn towards target
            TryThrowAtTargetId(target.Id); // may still fail if state changed, but rare now
            return true;
        }

        /// <summary>
        /// What happens when a regular AI collides with a ball
        /// </summary>
        /// <param name="collision"></param>
        private void OnCollisionEnter(Collision collision)
        {
            if (collision.gameObject.tag == "Ball" &&
                collision.gameObject.TryGetComponent<Ball>(out var col_ball) &&
                col_ball.Armed
                )
            {
                // --- Compute a HIT POINT ---
                ContactPoint cp = collision.contacts[0];
                Vector3 hitPoint = cp.point;

                // --- Compute a HIT DIRECTION ---
                // Direction AWAY from the ball (push ragdoll away from impact)
                Vector3 awayFromBall = (transform.position - collision.transform.position).normalized;

                // --- Compute a FORCE AMOUNT (Newtons) ---
                // Use the ball's incoming speed if available
                float speedMS = collision.rigidbody != null ? collision.rigidbody.linearVelocity.magnitude : 1f;
                float force;

                // If a curve exists and looks "real", use it; else linear fallback
                if (GameManager.Instance.forceBySpeed != null &&
                    GameManager.Instance.forceBySpeed.keys != null &&
                    GameManager.Instance.forceBySpeed.keys.Length > 1)
                {
                    force = GameManager.Instance.forceBySpeed.Evaluate(speedMS);
                }
                else
                {
                    force = speedMS * GameManager.Instance.velocityToForce;
                }

                // Clamp and optional randomization
                force = Mathf.Clamp(force, GameManager.Instance.minDeathForce, GameManager.Instance.maxDeathForce);
                if (GameManager.Instance.randomizeForce)
                    force *= UnityEngine.Random.Range(
                             GameManager.Instance.randomScaleRange.x,
                             GameManager.Instance.randomScaleRange.y);

                // Global gameplay multiplier (optional)
                force *= GameManager.Instance.deathForceScale;

                // Final direction (blend away + up so spin looks natural)
                Vector3 hitDirection = (awayFromBall + Vector3.up * GameManager.Instance.upwardBoost).normalized;

                // Apply to ragdoll
                ApplyHit(hitPoint, hitDirection, force);

                // 3) Die + respawn logic
                Die(col_ball.Parent.transform.position);
            }
        }

        /// <summary>
        /// Applies the force etc at the hit point.
        /// </summary>
        /// <param name="hitPoint"></param>
        /// <param name="hitDirection"></param>
        /// <param name="forceAmount"></param>
        private void ApplyHit(Vector3 hitPoint, Vector3 hitDirection, float forceAmount)
        {
            // Enable ragdoll and disable animator
            ragdoll.Enable();
            // The Animator is turned off so it stops writing bone poses that would fight the
            // physics.
            animator.enabled = false;
            Rigidbody target = FindClosestMajorRigidbody(hitPoint);
            if (target != null)
            {
                target.WakeUp();

                // Apply impulse at the point — Impulse scales with mass, feels snappy
                Vector3 appPoint = Vector3.Lerp(target.worldCenterOfMass, hitPoint, 0.6f);
                target.AddForceAtPosition(hitDirection.normalized * forceAmount, appPoint, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Find the correct place to apply impulse.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        Rigidbody FindClosestMajorRigidbody(Vector3 point)
        {
            // Get all rigidbodies in the ragdoll
            Rigidbody[] all = GetComponentsInChildren<Rigidbody>();

            Rigidbody best = null;
            float bestDist = float.PositiveInfinity;

            // Prefer major bones; this makes big, believable spin
            foreach (var rb in all)
            {
                string nm = rb.gameObject.name;
                // IF it is a major bone
                if (nm.IndexOf("pelvis", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("spine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    float d = Vector3.Distance(rb.worldCenterOfMass, point);
                    if (d < bestDist) { bestDist = d; best = rb; }
                }
            }

            // If no “major” bones found, fall back to closest rigidbody
            if (best != null) return best;

            foreach (var rb in all)
            {
                float d = Vector3.Distance(rb.worldCenterOfMass, point);
                if (d < bestDist) { bestDist = d; best = rb; }
            }
            return best;
        }

        /// <summary>
        /// Handle this agent being knocked out
        /// </summary>
        /// <param name="origin">Position of the thrower</param>
        private void Die(Vector3 origin)
        {
            // The flag is dropped before the knockout is counted and before death events, so
            // listeners already see the flag on the ground.
            MyFlagCarrier.DropFlag();
            GameManager.Instance.RegisterKnockout(MyDetectable.TeamID);
            OnDeath();
            // Only allies that currently have the victim in sight hear of the death. Each drops
            // the victim from its set at once, so no exit event fires for it later.
            foreach (var a in All)
            {
                if (a == this) continue;
                if (a.MyDetectable.TeamID != MyDetectable.TeamID) continue;

                // If ally agent a could see that the victim was on our team
                if (a.visibleAllies.Contains(this))
                {
                    a.OnVisibleFriendlyDeath(origin);
                    a.visibleAllies.Remove(this);
                }
            }
            // IsAlive is set false only after the ally loop, so ally handlers still see this agent
            // as alive.
            IsAlive = false;
            IsDodging = false;
            animator.enabled = false;
            if (visionConeObject != null) visionConeObject.SetActive(false);
            if (ball != null) ball.SetActive(false);

            // Turn off NavMesh movement immediately (prevents ghosting/pathing while dead)
            if (NavMeshAgent.enabled)
            {
                NavMeshAgent.isStopped = true;
                NavMeshAgent.ResetPath();
                NavMeshAgent.enabled = false;
            }

            // Any internal references this agent manages
            foreach (var cap in captureables)
                cap.NotifyAgentDeath(this.MyDetectable);
            captureables.Clear();
            visibleEnemies.Clear();
            visibleAllies.Clear();

            // Delay respawn so ragdoll visibly falls
            GameManager.Instance.RespawnAgent(this);

        }

        /// <summary>
        /// Bring this agent back to life at the given position.
        /// </summary>
        internal override void Respawn(Vector3 spawnPosition)
        {
            // Respawn does nothing on an agent that is still alive, so calling it twice cannot
            // warp a living agent.
            if (!IsAlive)
            {
                // Re-enable movement
                if (!NavMeshAgent.enabled)
                    NavMeshAgent.enabled = true;

                // Warp has to come after enabling, since a disabled agent cannot be placed on the
                // NavMesh.
                NavMeshAgent.Warp(spawnPosition);
                NavMeshAgent.isStopped = false;
                NavMeshAgent.ResetPath();

                // Now coming back from the dead
                isStrafing = false;
                IsAlive = true;
                animator.enabled = true;
                // The cone is shown again only when the UI toggle is on, so spectator cone
                // settings stay in effect after a respawn.
                if (UIManager.Instance.VisionConesToggle.isOn && visionConeObject != null) visionConeObject.SetActive(true);
                ragdoll.Disable();
                OnRespawn();
            }
        }

        /// <summary>
        /// Stop strafing and move to the given position
        /// </summary>
        /// <param name="destination"></param>
        public void MoveTo(Vector3 destination)
        {
            if (IsDodging) return;
            isStrafing = false;

            // MoveTo lets the NavMeshAgent turn the body; StrafeTo turns that off so a FaceTarget
            // direction holds while moving.
            NavMeshAgent.updateRotation = true;
            NavMeshAgent.isStopped = false;
            NavMeshAgent.SetDestination(destination);
        }

        /// <summary>
        /// Strafe to the given position
        /// </summary>
        /// <param name="destination"></param>
        public void StrafeTo(Vector3 destination)
        {
            if (IsDodging) return;
            isStrafing = true;

            NavMeshAgent.updateRotation = false;
            NavMeshAgent.isStopped = false;
            NavMeshAgent.SetDestination(destination);
        }

        /// <summary>
        /// Cancel/interrupt momentum and force an immediate stop for this agent.
        /// Use before special moves or when the AI detects player from behind.
        /// </summary>
        public void StopMoving()
        {
            // 1) Clear any current path/target so nav stops steering
            NavMeshAgent.ResetPath();

            // 2) Remove residual momentum so you don't glide after you stop
            NavMeshAgent.velocity = Vector3.zero;

            // 3) Hard stop the nav system (so Move/Strafe won't immediately resume)
            NavMeshAgent.isStopped = true;

            // 4) Clear mode flags
            isStrafing = false;
        }

        /// <summary>
        /// External call. DIRECTION is the world-space direction of the dodge.
        /// It is normalized before use.
        /// </summary>
        /// <param name="direction"></param>
        public void StartDodge(Vector3 direction)
        {
            // The cooldown counts from the start of the last dodge, not from its end.
            if (IsDodging || Time.time < lastDodgeTime + dodgeCooldown) return;
            // StopMoving runs while the NavMeshAgent is still enabled, because ResetPath and
            // isStopped need an active agent.
            StopMoving();
            preDodgeFacing = transform.forward;
            // Cancel any previous restore so it doesn't pop later
            if (restoreFacingRoutine != null)
            {
                StopCoroutine(restoreFacingRoutine);
                restoreFacingRoutine = null;
            }
            IsDodging = true;
            animator.SetTrigger("Dodge");
            dodgeDirection = direction.normalized;
            dodgeTimer = dodgeDuration;

            // Face the EXACT dodge direction during dodge
            FaceDirection(dodgeDirection);

            // Disable NavMeshAgent during dodge to prevent conflicts
            NavMeshAgent.enabled = false;

            lastDodgeTime = Time.time;
        }

        /// <summary>
        /// External access to see if we can dodge right now
        /// </summary>
        /// <returns></returns>
        public bool CanDodge()
        {
            return !IsDodging && Time.time >= lastDodgeTime + dodgeCooldown;
        }

        /// <summary>
        /// Handle an active dodge each frame
        /// </summary>
        private void HandleDodge()
        {
            if (!IsDodging) return;

            // Move quickly along the dodge direction over the dodge duration
            float speed = dodgeDistance / dodgeDuration;
            Vector3 dodgeMovement = dodgeDirection * speed * Time.deltaTime;
            transform.position += dodgeMovement;
            dodgeTimer -= Time.deltaTime;

            // When we're done dodging
            if (dodgeTimer <= 0f)
            {
                IsDodging = false;

                // Re-enable NavMeshAgent and set safe position
                NavMeshAgent.enabled = true;
                // Warp puts the agent back at wherever the dodge ended; NavMesh checks whether
                // that spot is valid, not this code.
                NavMeshAgent.Warp(transform.position);
                NavMeshAgent.ResetPath();

                // Smoothly rotate AI to final direction after dodge completes.
                restoreFacingRoutine = StartCoroutine(RestoreFacingAfterDelay(postDodgeFaceDelay));
                OnDodgeComplete();
            }
        }

        private IEnumerator RestoreFacingAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);

            // If something went wrong, bail
            if (preDodgeFacing.sqrMagnitude < 0.0001f)
                yield break;

            Quaternion targetRot = Quaternion.LookRotation(preDodgeFacing, Vector3.up);

            while (true)
            {
                // If a NEW dodge begins, abort restore so we don't fight the dodge rotation
                if (IsDodging)
                    yield break;

                // If dead/respawned cancels
                if (!IsAlive)
                    yield break;

                // Turn smoothly toward the chosen facing
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    targetRot,
                    postDodgeTurnSpeed * Time.deltaTime
                );

                // Stop when close enough
                if (Quaternion.Angle(transform.rotation, targetRot) < 0.5f)
                    break;

                yield return null;
            }

            restoreFacingRoutine = null;
        }

        /// <summary>
        /// Helper to rotate to face any world-space direction
        /// </summary>
        /// <param name="worldDirection"></param>
        private void FaceDirection(Vector3 worldDirection)
        {
            Vector3 flat = worldDirection;
            flat.y = 0f;

            // A direction that is straight up or down, or zero, leaves the rotation as it is
            // instead of giving LookRotation a zero vector.
            if (flat.sqrMagnitude < 0.0001f) return;

            transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }

        /// <summary>
        /// External function to turn face a target position
        /// </summary>
        /// <param name="worldPosition"></param>
        public void FaceTarget(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - transform.position;
            FaceDirection(dir);
        }

        /// <summary>
        /// Handle entering a capturable object's range
        /// </summary>
        /// <param name="other"></param>
        internal void OnTriggerEnter(Collider other)
        {
            if (other.tag == "Capturable")
            {
                // The ICaptureable found here is added even if it is null, and duplicates count
                // once. This set is cleared on death.
                captureables.Add(other.GetComponent<ICaptureable>());
            }
        }

        /// <summary>
        /// Handle exiting a capturable object's range
        /// </summary>
        /// <param name="other"></param>
        internal void OnTriggerExit(Collider other)
        {
            if (other.tag == "Capturable")
            {
                captureables.Remove(other.GetComponent<ICaptureable>());
            }
        }

        /// <summary>
        /// External. Set NavMeshAgent speed.
        /// </summary>
        /// <param name="speed"></param>
        internal override void SetSpeed(float speed)
        {
            // This sets the agent's actual speed without touching movementSpeed, so GetSpeed keeps
            // returning the configured value for restoring later.
            NavMeshAgent.speed = speed;
        }

        /// <summary>
        /// External. Get the configured movement speed
        /// </summary>
        /// <returns></returns>
        internal override float GetSpeed()
        {
            return movementSpeed;
        }


        /// <summary>
        /// private function to debug if AI can see target
        /// </summary>
        /// <param name="target"></param>
        private void CanSeeTargetDebug(GameObject target)
        {
            Vector3 originWS = transform.position + Vector3.up * eyeHeight;
            Vector3 toT = (target.transform.position + Vector3.up * eyeHeight) - originWS;
            Debug.DrawLine(originWS, originWS + toT, Color.cyan, 0.1f);

            // direction at full vision range
            Vector3 dirH = toT.normalized;
            Debug.DrawRay(originWS, dirH * VisionRange, Color.red, 0.1f);

            Debug.Log($"Dist={toT.magnitude:0.00}  Max={VisionRange}  Angle={Vector3.Angle(transform.forward, toT):0.0}");

        }

        /// <summary>
        /// private function for visualize cone
        /// </summary>
        void OnDrawGizmosSelected()
        {
            // Color + scale
            Gizmos.color = new Color(1f, 1f, 0f, 0.25f);
            Vector3 originWS = transform.position + Vector3.up * eyeHeight;
            Gizmos.DrawSphere(originWS, 0.05f);

            // Forward
            Vector3 fwd = transform.forward;

            // Angles
            float halfAngle = visionAngle * 0.5f;

            // Rotate forward vector around Y to get left/right limits
            Quaternion leftRot = Quaternion.AngleAxis(-halfAngle, Vector3.up);
            Quaternion rightRot = Quaternion.AngleAxis(halfAngle, Vector3.up);

            Vector3 leftDir = leftRot * fwd;
            Vector3 rightDir = rightRot * fwd;

            Gizmos.DrawRay(originWS, leftDir * VisionRange);
            Gizmos.DrawRay(originWS, rightDir * VisionRange);

            // visualize the arc at full range

            int steps = 30;
            Vector3 prevPoint = originWS + leftDir * VisionRange;
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                float angle = -halfAngle + visionAngle * t;
                Quaternion r = Quaternion.AngleAxis(angle, Vector3.up);
                Vector3 dir = r * fwd;
                Vector3 pt = originWS + dir * VisionRange;
                Gizmos.DrawLine(prevPoint, pt);
                prevPoint = pt;
            }

            // Sphere
            Vector3 c = firePoint != null ? firePoint.position : transform.position + Vector3.up * eyeHeight;
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(c, ProjectileRange);
        }

    }
}
