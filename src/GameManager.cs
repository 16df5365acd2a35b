/*
 * Runs a two-team match. It lists registered agent factories for team selection, then starts a
 * game by creating and placing each chosen team's agents inside per-team BoxCollider spawn areas.
 * While GameStarted is true, Update advances the match timer, reacts to menu and dummy keys, and
 * runs throttled vision checks between every living BaseAI and every Detectable. When time runs
 * out, the winner is decided by control-point progress, then flag captures, then knockouts; a full
 * tie starts sudden death, where the next registered knockout ends the game. The knockout and
 * capture dictionaries are only seeded by StartGame, so RegisterKnockout and RegisterFlagCapture
 * rely on a game having been started.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace AIGame.Core
{
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Backing field for Instance. Awake sets it to the first GameManager that wakes and
        /// destroys any later duplicates.
        /// </summary>
        private static GameManager instance;
        #region Global Variables/Components
        [Header("Spawning Settings")]
        [Tooltip("Minimum distance between spawned agents to avoid overlap")]
        [SerializeField] private float minSpawnDistance = 0f;

        [Header("Spawn Areas")]
        [Tooltip("BoxColliders defining spawn areas, ordered by Team enum (Red, Blue, etc.)")]
        [SerializeField] private BoxCollider[] spawnAreas;

        [Header("Dummy Settings")]
        [Tooltip("Assign your red dummy prefab in the inspector")]
        [SerializeField] private GameObject redDummyPrefab;
        [Tooltip("Assign your blue dummy prefab in the inspector")]
        [SerializeField] private GameObject blueDummyPrefab;
        [Tooltip("Layer(s) considered as ground for raycasting")]
        [SerializeField] private LayerMask groundLayer;

        [Header("Vision Settings")]
        [Tooltip("How often (in seconds) to reevaluate vision checks for all agents")]
        [SerializeField] private float checkInterval = 0.5f;

        /// <summary>
        /// Accumulates frame time and is reset to zero, not reduced, when a vision pass runs, so
        /// any time past the interval is dropped.
        /// </summary>
        private float timeSinceLastCheck;
        [Tooltip("How far to raycast if nothing hit within that range")]
        [SerializeField] private float maxSpawnDistance = 100f;

        [Header("Factories")]
        private AgentFactory[] factories;
        [Header("Camera references")]
        [SerializeField] private FreeFlyCamera freeflyCamera;
        [SerializeField] private FollowCamera followCamera;

        [Header("Agent prefabs")]
        [SerializeField] private GameObject redPlayerPrefab;
        [SerializeField] private GameObject bluePlayerPrefab;
        [SerializeField] private GameObject blueAgentPrefab;
        [SerializeField] private GameObject redAgentPrefab;

        /// <summary>
        /// Factory names used when naming agents and on the win screen. They remain "None" for a
        /// team whose selection was 0.
        /// </summary>
        private string redTeamName = "None";
        private string blueTeamName = "None";
        #endregion

        /// <summary>
        /// Power-ups keyed by id. TryConsumePowerUp removes an entry when it is consumed.
        /// </summary>
        internal Dictionary<int, PowerUp> PowerUps = new();
        [field: SerializeField]
        public GameObject Objective { get; internal set; }
        internal bool GameStarted { get; set; }
        public event Action SuddenDeathActivated;
        internal bool MenuOpen { get; set; }
        [Header("Match Timer")]
        [SerializeField] private float _matchTimeLimit = 300f; // 5 minutes default
        /// <summary>
        /// Seconds since StartGame, advanced in Update only while GameStarted is true.
        /// </summary>
        private float matchTimer = 0f;
        /// <summary>
        /// Once set, Update stops calling CheckTimeBasedVictory and RegisterKnockout ends the match
        /// on the next knockout. StartGame clears it.
        /// </summary>
        private bool suddenDeathMode = false;
        [Header("Knockout Tracking")]
        internal Dictionary<Team, int> KnockoutCounts { get; private set; } = new Dictionary<Team, int>();
        [Header("Flag Capture Tracking")]
        internal Dictionary<Team, int> FlagCaptureCounts { get; private set; } = new Dictionary<Team, int>();

        /// <summary>
        /// Resolves lazily: it returns the cached instance, otherwise finds one in the scene,
        /// otherwise creates a new GameObject carrying a GameManager.
        /// </summary>
        public static GameManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<GameManager>();

                    if (instance == null)
                    {
                        instance = new GameObject("GameManager").AddComponent<GameManager>();
                    }
                }

                return instance;
            }
        }

        [Header("Death / Ragdoll Force")]
        [SerializeField] internal float velocityToForce = 8f;
        [SerializeField] internal float minDeathForce = 10f;
        [SerializeField] internal float maxDeathForce = 50f;
        [SerializeField] internal float deathForceScale = 1f;
        [SerializeField] internal bool randomizeForce = false;
        [SerializeField] internal Vector2 randomScaleRange = new Vector2(0.85f, 1.15f);
        [SerializeField] internal AnimationCurve forceBySpeed = AnimationCurve.Linear(0f, 0f, 20f, 160f);
        [SerializeField] internal float upwardBoost = 0f;

        internal int AgentsPerTeam { get; set; }

        internal float MatchTimeLimit
        {
            get => _matchTimeLimit;
            set => _matchTimeLimit = value;
        }

        #region Unity Methods
        private void Awake()
        {
            // A second GameManager destroys its own GameObject and returns before touching
            // factories or the UI. Only the first one builds the start menu.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;

            // Runs before ShowStartMenu so the team dropdowns already hold the factory names when
            // the menu first appears.
            LoadFactories();

            UIManager.Instance.ShowStartMenu();
        }

        private void LoadFactories()
        {
            // "NONE" sits at index 0 so that a selection of 0 means no team. Names are upper-cased
            // only for the dropdown, while FactoryName keeps its casing for agent names.
            var dropdownOptions = new List<string>() { "NONE" };
            factories = AgentFactory.GetAllRegisteredFactories();
            foreach (var factory in factories)
            {
                dropdownOptions.Add(factory.FactoryName.ToUpper());
            }
            UIManager.Instance.SetupDropdownOptions(dropdownOptions);
        }

        /// <summary>
        /// Resets per-match state and applies stored settings. It then creates each selected team's
        /// agents through its factory and registers their UI, starts the control point and flag
        /// modes, places the teams, and finally locks the cursor and hides the menus.
        /// </summary>
        public void StartGame()
        {
            followCamera.enabled = false;
            freeflyCamera.enabled = true;
            UIManager.Instance.ShowStartMenu();
            UIManager.Instance.SetGameUIActive(true);

            UIManager.Instance.ClearAgentTracking();
            AgentsPerTeam = UIManager.Instance.GetAgentsPerTeam();
            
            // Load and apply game settings from PlayerPrefs
            LoadAndApplyGameSettings();

            matchTimer = 0f;
            suddenDeathMode = false;

            // These assignments create the keys that RegisterKnockout, RegisterFlagCapture and
            // CheckTimeBasedVictory later index directly.
            KnockoutCounts[Team.Red] = 0;
            KnockoutCounts[Team.Blue] = 0;

            FlagCaptureCounts[Team.Red] = 0;
            FlagCaptureCounts[Team.Blue] = 0;

            BaseAI[] blueTeamAgents = null;
            BaseAI[] redTeamAgents = null;

            var teamSelections = UIManager.Instance.GetTeamSelections();

            // Selections are dropdown indices. A blue selection of 2 picks factories[1], while 0
            // leaves blueTeamAgents null so that team is never spawned.
            if (teamSelections.blue > 0)
            {
                blueTeamAgents = factories[teamSelections.blue - 1].GetAgents(blueAgentPrefab);
                blueTeamName = factories[teamSelections.blue - 1].FactoryName;
                // A factory returning null counts as zero agents. Each agent is named "(BLUE)"
                // followed by the factory name, "_" and its AgentID.
                for (int i = 0; i < (blueTeamAgents != null ? blueTeamAgents.Length : 0); i++)
                {
                    blueTeamAgents[i].gameObject.name = "(BLUE)" + blueTeamName + "_" + blueTeamAgents[i].AgentID.ToString();
                    UIManager.Instance.CreateAgentUI(blueTeamAgents[i], Team.Blue);
                }
            }

            if (teamSelections.red > 0)
            {
                redTeamAgents = factories[teamSelections.red - 1].GetAgents(redAgentPrefab);
                redTeamName = factories[teamSelections.red - 1].FactoryName;
                for (int i = 0; i < (redTeamAgents != null ? redTeamAgents.Length : 0); i++)
                {
                    redTeamAgents[i].gameObject.name = "(RED)" + redTeamName + "_" + redTeamAgents[i].AgentID.ToString();
                    UIManager.Instance.CreateAgentUI(redTeamAgents[i], Team.Red);
                }
            }

            GameStarted = true;
            ControlPoint.Instance.StartGame();
            CaptureTheFlag.Instance.StartGame();
            // SpawnTeams skips null or empty team arrays, so a match can start with one team or
            // none selected.
            SpawnTeams(blueTeamAgents, redTeamAgents);
            UIManager.Instance.ApplyVisionSettings();

            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;

            UIManager.Instance.HideAllMenus();
        }

        /// <summary>
        /// Clearing GameStarted stops the timer, key handling and vision passes in Update. The win
        /// screen then shows ControlPoint.Instance.WinningTeam.
        /// </summary>
        internal void GameOver()
        {
            GameStarted = false;
            ShowWinner();
        }

        [Header("GameOver screen")]
        GameObject redPlayer, bluePlayer;
        /// <summary>
        /// Replaces any existing player with a new red or blue player at the main camera's
        /// position. It switches from the free-fly camera to the follow camera aimed at that player
        /// and leaves spectator mode.
        /// </summary>
        public void SpawnPlayer(bool red)
        {
            //CLEAR PLAYERS
            if (redPlayer != null)
            {
                // OnDeath runs before Destroy so the player's HUD is cleared; the zero vector is
                // passed as the death force.
                redPlayer.GetComponent<Player>().OnDeath(Vector3.zero); //FOR CLEARING HUD
            }
            if (bluePlayer != null)
            {
                bluePlayer.GetComponent<Player>().OnDeath(Vector3.zero); //FOR CLEARING HUD
            }
            Destroy(redPlayer);
            Destroy(bluePlayer);

            if (red)
            {
                redPlayer = Instantiate(redPlayerPrefab, Camera.main.transform.position, Quaternion.identity);
                followCamera.target = redPlayer.transform;
            }
            else
            {
                bluePlayer = Instantiate(bluePlayerPrefab, Camera.main.transform.position, Quaternion.identity);
                followCamera.target = bluePlayer.transform;
                
            }
            freeflyCamera.enabled = false;
            followCamera.enabled = true;

            UIManager.Instance.SetPlayerMode();


            SpectatorManager.Instance.ClearAgentSelection();

            ToggleMenu();
            SpectatorManager.Instance.Spectating = false;
        }

        /// <summary>
        /// Places a red or blue dummy where the screen-center ray hits groundLayer, or
        /// maxSpawnDistance ahead of the camera on a miss. The dummy is turned to face the camera
        /// in the horizontal plane.
        /// </summary>
        internal void SpawnDummy(bool red)
        {
            GameObject dummyPrefab = red ? redDummyPrefab : blueDummyPrefab;
            if (dummyPrefab == null)
            {
                Debug.LogWarning("Dummy prefab not assigned!");
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                Debug.LogWarning("No Main Camera in scene.");
                return;
            }

            // Raycast from center of screen
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));

            Vector3 spawnPosition;
            if (Physics.Raycast(ray, out RaycastHit hit, maxSpawnDistance, groundLayer))
            {
                spawnPosition = hit.point;
            }
            else
            {
                // No hit: just go 'maxSpawnDistance' along the ray
                spawnPosition = cam.transform.position + cam.transform.forward * maxSpawnDistance;
            }

            Vector3 toCam = cam.transform.position - spawnPosition;
            toCam.y = 0f; // horizontal plane rotation
            // With the camera straight above the spot, for example camera (0, 10, 0) and hit (0,
            // 0, 0), the flattened vector is zero. The camera's forward is used instead so
            // LookRotation gets a usable direction.
            if (toCam.sqrMagnitude < 0.001f) toCam = cam.transform.forward;

            Quaternion spawnRotation = Quaternion.LookRotation(toCam.normalized, Vector3.up);

            Instantiate(dummyPrefab, spawnPosition, spawnRotation);
        }

        internal void ShowWinner()
        {
            // Determine which team won based on ControlPoint winner
            string teamName = ControlPoint.Instance.WinningTeam == Team.Red ? redTeamName : blueTeamName;

            // Show the detailed win screen instead of simple message
            UIManager.Instance.ShowWinScreen(ControlPoint.Instance.WinningTeam, teamName);
        }

        internal void FreeFly()
        {
            ToggleMenu();
            SpectatorManager.Instance.EnableFreeFly();
        }
        #endregion

        internal void DestroyPlayers()
        {
            Destroy(redPlayer);
            Destroy(bluePlayer);
        }

        internal void ToggleMenu()
        {
            UIManager.Instance.ToggleMenu();
        }

        #region Respawning

        internal void RespawnAgent(Agent agent)
        {
            StartCoroutine(RespawnAgentCoroutine(agent));
        }

        /// <summary>
        /// Stops if the agent is already alive, otherwise waits 10 seconds. It then picks a NavMesh
        /// point inside the team's spawn box, moves the agent there and calls Respawn with that
        /// position.
        /// </summary>
        private System.Collections.IEnumerator RespawnAgentCoroutine(Agent agent)
        {
            if (agent.IsAlive) // double-check in case something changed
                yield break;

            // Wait n seconds
            yield return new WaitForSeconds(10);

            // Determine team: 0 = Red, 1 = Blue, etc.
            int teamIndex = (int)agent.MyDetectable.TeamID;
            // The team's integer value indexes spawnAreas directly. A value past the end of the
            // array, or an empty slot, ends the coroutine with an error.
            if (teamIndex >= spawnAreas.Length || spawnAreas[teamIndex] == null)
            {
                Debug.LogError($"No spawn area for team {agent.MyDetectable.TeamID}!");
                yield break;
            }

            BoxCollider area = spawnAreas[teamIndex];
            Bounds b = area.bounds;
            // The larger horizontal half-size of the box. A 20 by 10 box has extents 10 and 5,
            // giving a radius of 10.
            float searchRadius = Mathf.Max(b.extents.x, b.extents.z);

            // Sample a valid NavMesh position
            Vector3 spawnPosition = Vector3.zero;
            // Up to ten random points at the box's center height are snapped to the nearest
            // NavMesh position within searchRadius, and the first success is taken.
            for (int i = 0; i < 10; i++)
            {
                float x = UnityEngine.Random.Range(b.min.x, b.max.x);
                float z = UnityEngine.Random.Range(b.min.z, b.max.z);
                Vector3 randomPoint = new Vector3(x, b.center.y, z);

                NavMeshHit navHit;
                if (NavMesh.SamplePosition(randomPoint, out navHit, searchRadius, NavMesh.AllAreas))
                {
                    spawnPosition = navHit.position;
                    break;
                }
            }

            // Fallback if no valid NavMesh point was found
            if (spawnPosition == Vector3.zero)
                spawnPosition = area.transform.position;

            // Set the agent's position and rotation to match the box
            if (agent != null)
            {
                GameObject teleportedAgent = agent.gameObject;
                // Respawned agents face the spawn box's forward axis, the same facing SpawnTeams
                // uses.
                Quaternion lookRotation = Quaternion.LookRotation(area.transform.forward, Vector3.up);
                teleportedAgent.transform.SetPositionAndRotation(spawnPosition, lookRotation);

                agent.Respawn(spawnPosition);
            }
        }
        #endregion

        #region Vision
        private void Update()
        {
            if (!GameStarted)
                return;

            
            // Update match timer
            matchTimer += Time.deltaTime;
            
            // Check for time-based victory when timer expires
            if (matchTimer >= MatchTimeLimit && !suddenDeathMode)
            {
                CheckTimeBasedVictory();
            }

            // 1) Handle input
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ToggleMenu();
            }
            else if (Input.GetKeyDown(KeyCode.O))
            {
                SpawnDummy(true);
            }
            else if (Input.GetKeyDown(KeyCode.I))
            {
                SpawnDummy(false);
            }

            // 2) Throttled vision updates
            timeSinceLastCheck += Time.deltaTime;
            if (timeSinceLastCheck < checkInterval)
                return;

            timeSinceLastCheck = 0f;

            // For each agent and each detectable, check vision
            foreach (BaseAI agent in BaseAI.All)
            {
                if (agent == null || !agent.IsAlive)
                    continue;

                foreach (Detectable target in Detectable.All)
                {
                    // Skip ourself
                    if (target == agent.MyDetectable)
                    {
                        agent.OnVisionCheck(target, false);
                        continue;
                    }

                    // If the target is the ball, handle it as a special case
                    if (target.Type == DetectableType.Ball)
                    {
                        agent.OnVisionCheck(target, agent.CanSeeTarget(target));
                        continue;
                    }
                    // Destroyed targets can't be seen
                    if (!target)
                    {
                        agent.OnVisionCheck(target, false);
                        continue;
                    }
                    
                    bool canSee = agent.CanSeeTarget(target);
                    agent.OnVisionCheck(target, canSee);
                }
            }
        }
        #endregion
        /// <summary>
        /// Moves each agent to a random point in its team's spawn box, snapped to the NavMesh when
        /// possible. It turns the agent along the box's forward axis and sets its TeamID.
        /// </summary>
        private void SpawnTeams(BaseAI[] blueTeamAgents, BaseAI[] redTeamAgents)
        {
            // Make sure spawnAreas is assigned, and has at least two or more elements.
            if (spawnAreas == null || spawnAreas.Length < 2)
            {
                Debug.LogError("You must assign two spawn areas (index 0 = Red, 1 = Blue)!");
                return;
            }

            // Build a dictionary so we can loop generically over teams:
            // For instance, if you add a third team later, you can assign spawnAreas[2]
            // and just add { Team.Green, greenAgents } here.

            var teamAssignments = new Dictionary<Team, BaseAI[]>
            {
                { Team.Red, redTeamAgents },
                { Team.Blue, blueTeamAgents }
            };

            foreach (var kvp in teamAssignments)
            {
                // Skip if team agents is null or empty
                if (kvp.Value == null || kvp.Value.Length == 0)
                    continue;

                Team team = kvp.Key;
                BaseAI[] teamAgents = kvp.Value;

                // Find the BoxCollider by using the enum’s integer index.
                // Make sure your enum values match array indices: e.g. Team.Red = 0, Team.Blue = 1, etc.
                int index = (int)team;
                BoxCollider spawnArea = spawnAreas[index];

                if (spawnArea == null)
                {
                    Debug.LogError($"Spawn area for team {team} (index {index}) is null!");
                    continue;
                }

                Bounds b = spawnArea.bounds;

                // For NavMesh.SamplePosition's searchRadius, we use a bounding extent
                float searchRadius = Mathf.Max(b.extents.x, b.extents.z);

                // Keep track of spawned positions (for minSpawnDistance checks)
                var spawnedPositions = new List<Vector3>();

                // Pre-compute the rotation from the box's local forward
                Quaternion lookRotation = Quaternion.LookRotation(spawnArea.transform.forward, Vector3.up);

                // Loop over each agent in this team
                foreach (BaseAI agent in teamAgents)
                {
                    if (agent == null)
                    {
                        Debug.LogWarning("Null agent in team array; skipping.");
                        continue;
                    }

                    Vector3 spawnPosition = Vector3.zero;
                    bool validSpotFound = false;

                    // Try to find a valid spawn point up to 10 times
                    for (int i = 0; i < 10 && !validSpotFound; i++)
                    {
                        float x = UnityEngine.Random.Range(b.min.x, b.max.x);
                        float z = UnityEngine.Random.Range(b.min.z, b.max.z);
                        Vector3 randomPoint = new Vector3(x, b.center.y, z);

                        NavMeshHit navHit;

                        if (NavMesh.SamplePosition(randomPoint, out navHit, searchRadius, NavMesh.AllAreas))
                        {
                            spawnPosition = navHit.position;
                        }
                        else
                        {
                            // Fallback if no valid NavMesh point found
                            spawnPosition = randomPoint;
                        }

                        validSpotFound = true;

                        // Check distance from other spawned positions
                        foreach (Vector3 spawnedPos in spawnedPositions)
                        {
                            if (Vector3.Distance(spawnedPos, spawnPosition) < minSpawnDistance)
                            {
                                validSpotFound = false;
                                break;
                            }
                        }
                    }

                    // Store final spawn pos
                    spawnedPositions.Add(spawnPosition);

                    // Actually move the agent
                    GameObject agentObject = agent.gameObject;
                    agentObject.transform.SetPositionAndRotation(spawnPosition, lookRotation);
                    // TeamID is set to the team whose array held the agent.
                    agent.MyDetectable.TeamID = team; //JUST IN CASE
                }
            }
        }
        /// <summary>
        /// Succeeds only when the id is registered, the power-up still exists, and the agent is
        /// within 1 unit of it. The buff is then applied, the entry removed and the object
        /// destroyed, so a second call with the same id returns false.
        /// </summary>
        internal bool TryConsumePowerUp(Agent agent, int id)
        {
            if (PowerUps.ContainsKey(id))
            {
                var powerUp = PowerUps[id];
                if (powerUp != null)
                {
                    float distance = Vector3.Distance(agent.transform.position, powerUp.transform.position);
                    if (distance < 1)
                    {
                        powerUp.GetBuff().Apply(agent);
                        PowerUps.Remove(id);
                        Destroy(powerUp.gameObject);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Register a knockout for a team. If this team is knocked out, the other team wins.
        /// </summary>
        internal void RegisterKnockout(Team knockedOutTeam)
        {
            // The knockout is credited to the opposing team: a knocked-out Red adds one to Blue's
            // count, and any other team credits Red.
            Team winningTeam = knockedOutTeam == Team.Red ? Team.Blue : Team.Red;
            
            // Increment the winning team's knockout count (they knocked out the opponent)
            KnockoutCounts[winningTeam]++;
            
            // Outside sudden death the count only feeds the knockout tiebreak in
            // CheckTimeBasedVictory.
            if (suddenDeathMode)
            {
                // In sudden death: game ends
                ControlPoint.Instance.WinningTeam = winningTeam;
                GameOver();
            }
        }

        /// <summary>
        /// Register a flag capture for a team
        /// </summary>
        internal void RegisterFlagCapture(Team capturingTeam)
        {
            // Relies on the Red and Blue keys seeded by StartGame.
            FlagCaptureCounts[capturingTeam]++;
        }
        
        /// <summary>
        /// Check who wins based on control time, captures, or knockouts
        /// </summary>
        private void CheckTimeBasedVictory()
        {
            // Check control time first
            float redControlPercent = (ControlPoint.Instance.captureProgress[Team.Red] / ControlPoint.Instance.ControlTime * 100f);
            float blueControlPercent = (ControlPoint.Instance.captureProgress[Team.Blue] / ControlPoint.Instance.ControlTime * 100f);

            if (redControlPercent > blueControlPercent)
            {
                ControlPoint.Instance.WinningTeam = Team.Red;
                GameOver();
                return;
            }
            else if (blueControlPercent > redControlPercent)
            {
                ControlPoint.Instance.WinningTeam = Team.Blue;
                GameOver();
                return;
            }

            // Control time tied - check flag captures
            int redCaptures = FlagCaptureCounts[Team.Red];
            int blueCaptures = FlagCaptureCounts[Team.Blue];

            if (redCaptures > blueCaptures)
            {
                ControlPoint.Instance.WinningTeam = Team.Red;
                GameOver();
                return;
            }
            else if (blueCaptures > redCaptures)
            {
                ControlPoint.Instance.WinningTeam = Team.Blue;
                GameOver();
                return;
            }

            // Flag captures tied - check knockouts
            int redKnockouts = KnockoutCounts[Team.Red];
            int blueKnockouts = KnockoutCounts[Team.Blue];

            if (redKnockouts > blueKnockouts)
            {
                ControlPoint.Instance.WinningTeam = Team.Red;
                GameOver();
                return;
            }
            else if (blueKnockouts > redKnockouts)
            {
                ControlPoint.Instance.WinningTeam = Team.Blue;
                GameOver();
                return;
            }

            // All metrics tied - enter sudden death
            EnterSuddenDeath();
        }

        /// <summary>
        /// Enter sudden death mode where next knockout wins
        /// </summary>
        private void EnterSuddenDeath()
        {
            suddenDeathMode = true;
            Debug.Log("SUDDEN DEATH! Next knockout wins!");
            // An exception from a subscriber is caught and logged as a warning instead of
            // propagating into Update. Subscribers later in the invocation list are not called
            // once one throws.
            try
            {
                SuddenDeathActivated?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in {nameof(SuddenDeathActivated)} event: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Get the remaining match time in seconds
        /// </summary>
        internal float GetRemainingTime()
        {
            // Clamped at zero, so it reads 0 during sudden death while matchTimer keeps growing.
            return Mathf.Max(0f, MatchTimeLimit - matchTimer);
        }

        /// <summary>
        /// Get total elapsed match time in seconds
        /// </summary>
        internal float GetMatchTime()
        {
            return matchTimer;
        }
        
        /// <summary>
        /// Check if game is in sudden death mode
        /// </summary>
        internal bool IsSuddenDeath()
        {
            return suddenDeathMode;
        }
        
        /// <summary>
        /// Load game settings from PlayerPrefs and apply them to the game systems
        /// </summary>
        private void LoadAndApplyGameSettings()
        {
            // Load and set match time limit
            MatchTimeLimit = PlayerPrefs.GetFloat("MatchTimeLimit", 300f);
            
            // Apply control point settings to ControlPoint singleton
            if (ControlPoint.Instance != null)
            {
                ControlPoint.Instance.UnlockTime = PlayerPrefs.GetFloat("UnlockTime", 30f);
                ControlPoint.Instance.ControlTime = PlayerPrefs.GetFloat("ControlTime", 100f);
            }
        }
    }
}
