using AIGame.Core;
using System.Collections;
using UnityEngine;

namespace AIGame.Core
{
    public class CaptureTheFlag : MonoBehaviour
    {
        static CaptureTheFlag instance;
        public static CaptureTheFlag Instance
        {
            get
            {
                // Falls back to finding an existing instance and, failing that, creates a new
                // empty one, which has no flags or zones assigned.
                if (instance == null)
                {
                    instance = FindAnyObjectByType<CaptureTheFlag>();
                    if (instance == null)
                        instance = new GameObject("FlagEventManager").AddComponent<CaptureTheFlag>();
                }
                return instance;
            }
        }

        // --- State variables ---
        float elapsed;

        [Header("Flag & Zones")]
        [SerializeField] private Flag redFlag;   
        [SerializeField] private Flag blueFlag;  
        private FlagZone redFlagZone;            
        private FlagZone blueFlagZone;

        /// <summary>
        /// Eligible FlagZones for the Red team to be used later.
        /// Assign these in the Inspector to create multiple red zones.
        /// </summary>
        [field: SerializeField]
        public FlagZone[] RedFlagZones { get; private set; }

        /// <summary>
        /// Eligible FlagZones for the Blue team to be used later.
        /// Assign these in the Inspector to create multiple blue zones.
        /// </summary>
        [field: SerializeField]
        public FlagZone[] BlueFlagZones { get; private set; }

        public event System.Action<Team> FlagPickedUp;
        public event System.Action<Team> FlagDropped;
        public event System.Action<Team> FlagCaptured;
        public event System.Action<Team> FlagReturned;
        public event System.Action FlagsSpawned;

        public void StartGame()
        {
            // Ensure flags aren't active initially
            redFlag.gameObject.SetActive(false);
            blueFlag.gameObject.SetActive(false);
            StartCoroutine(SpawnFlagsOnce());
        }

        IEnumerator SpawnFlagsOnce()
        {
            // The wait begins only once the game has started, then adds the control point unlock
            // time on top.
            yield return new WaitUntil(() => GameManager.Instance.GameStarted);
            yield return new WaitForSeconds(ControlPoint.Instance.UnlockTime);
            SpawnInitialFlags();

            // After the flags have spawned (once only), notify subscribers so they can re-evaluate flag-dependent states
            try
            {
                // Exceptions from listeners are caught so one faulty subscriber cannot stop the
                // coroutine or the flag handling that follows.
                FlagsSpawned?.Invoke();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in FlagsSpawned event: {ex.Message}");
            }
        }

        void SpawnInitialFlags()
        {
            redFlagZone = PickRandomZone(RedFlagZones);
            blueFlagZone = PickRandomZone(BlueFlagZones);

            redFlagZone.PlaceFlag(redFlag);
            blueFlagZone.PlaceFlag(blueFlag);
            redFlag.gameObject.SetActive(true);
            blueFlag.gameObject.SetActive(true);
        }

        FlagZone PickRandomZone(FlagZone[] zones)
        {
            if (zones == null || zones.Length == 0)
            {
                Debug.LogError("No FlagZones assigned!");
                // A null zone is returned here, so the following PlaceFlag call will fail if a
                // team has no zones assigned.
                return null;
            }
            int index = Random.Range(0, zones.Length);
            return zones[index];
        }

        internal void OnFlagPickedUp(Team teamID)
        {
            // Safely notify subscribers: protect against exceptions thrown by listeners
            try
            {
                FlagPickedUp?.Invoke(teamID);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in FlagPickedUp event: {ex.Message}");
            }

            switch (teamID)
            {
                case Team.Red:
                    // The zone the flag was taken from is remembered, so a returned flag goes back
                    // to that same zone.
                    redFlagZone.TakeFlag();
                    break;
                case Team.Blue:
                    blueFlagZone.TakeFlag();
                    break;
            }
        }

        internal void OnFlagDropped(Team teamID)
        {
            try
            {
                FlagDropped?.Invoke(teamID);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in FlagDropped event: {ex.Message}");
            }
        }

        internal void OnFlagCaptured(Team teamID)
        {
            try
            {
                FlagCaptured?.Invoke(teamID);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in FlagCaptured event: {ex.Message}");
            }

            // The score goes to the carrier's team, the rival of the flag's team, before a new zone
            // is chosen; each capture moves the flag to a fresh random zone, which may be the same one.
            GameManager.Instance.RegisterFlagCapture(teamID == Team.Red ? Team.Blue : Team.Red);

            switch (teamID)
            {
                case Team.Red:
                    redFlagZone = PickRandomZone(RedFlagZones);
                    redFlagZone.PlaceFlag(redFlag);
                    break;
                case Team.Blue:
                    blueFlagZone = PickRandomZone(BlueFlagZones);
                    blueFlagZone.PlaceFlag(blueFlag);
                    break;
            }
        }

        internal void OnFlagReturned(Team teamID)
        {
            try
            {
                FlagReturned?.Invoke(teamID);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in FlagReturned event: {ex.Message}");
            }

            switch (teamID)
            {
                case Team.Red:
                    // Returns reuse the current zone and do not reroll.
                    redFlagZone.PlaceFlag(redFlag);
                    break;
                case Team.Blue:
                    blueFlagZone.PlaceFlag(blueFlag);
                    break;
            }
        }

        public Vector3? GetDiscoverableEnemyFlagPosition(BaseAI requestingAgent)
        {
            // Any team other than Red is treated as Blue when choosing the enemy flag.
            Flag targetFlag = requestingAgent.MyDetectable.TeamID == Team.Red
                ? blueFlag
                : redFlag;

            // The enemy flag is only revealed once it has left its base (carried or dropped)
            if (targetFlag != null && targetFlag.CurrentStatus != Flag.FlagStatus.OnBase)
                return targetFlag.transform.position; 

            return null;          // truly unknown
        }

        public Vector3? GetOwnFlagPosition(BaseAI requestingAgent)
        {
            Flag flag = requestingAgent.MyDetectable.TeamID == Team.Red ? redFlag : blueFlag;
            if (flag == null) return null;
            return flag.transform.position;
        }
    }
}
