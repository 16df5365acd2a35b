/*
 * Tracks the live red and blue agents inside a single scene control point and reports which team
 * holds it. It drives a set of ControlPointState objects, built in Start and ticked each frame
 * once the game has started. Those states share this object's progress dictionaries, timers and UI
 * helpers. Capture progress is counted in the same units as ControlTime. Reaching ControlTime,
 * either through the states or through AddBonusProgress, sets WinningTeam and enables GameOver.
 */
using AIGame.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AIGame.Core
{
    [RequireComponent(typeof(Collider))]
    public class ControlPoint : MonoBehaviour, ICaptureable
    {
        /// <summary>
        /// Cached on the first Instance read by searching the scene, so it depends on one
        /// ControlPoint existing.
        /// </summary>
        private static ControlPoint instance;
        public static ControlPoint Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<ControlPoint>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Raised with the state passed to EnableState; DisableState does not raise it.
        /// </summary>
        public event Action<CPState> PointChanged;
        [field: SerializeField] internal CP_References References { get; private set; }

        [HeaderAttribute("Capture Settings")]
        [SerializeField, Tooltip("Seconds required to take or flip the point")]
        private int captureTime = 5;
        internal int CaptureTime => captureTime;

        [HeaderAttribute("Flip Bar Visible Range (fillAmount)")]
        private float flipFillMin = 0.097f;
        private float flipFillMax = 0.908f;
        /// <summary>
        /// The flip bar that UpdateFlipProgress writes to; null while the flip bars are hidden.
        /// </summary>
        private Image currentFlipProgress;

        /// <summary>
        /// Several states can be enabled at once, and Update ticks every enabled one.
        /// </summary>
        internal Dictionary<CPState, ControlPointState> States { get; set; } = new Dictionary<CPState, ControlPointState>();
        internal Team LastControl { get; set; } = Team.None;

        /// <summary>
        /// Per-team flip progress on a 0 to 100 scale, as UpdateFlipProgress divides by 100.
        /// </summary>
        public Dictionary<Team, float> flipProgress = new Dictionary<Team, float>();
        private float controlTime = 120;
        private float overTime = 5;

        private float unlockTime = 30;

        /// <summary>
        /// Per-team control progress, capped at controlTime; a team that reaches controlTime wins.
        /// </summary>
        public Dictionary<Team, float> captureProgress = new Dictionary<Team, float>();

        public float ControlTime { get => controlTime; set => controlTime = value; }
        public float OverTime { get => overTime; set => overTime = value; }
        public float UnlockTime { get => unlockTime; set => unlockTime = value; }

        internal float overTimeLeft { get; set; }
        public bool OTActive { get; internal set; }

        /// <summary>
        /// Sets rather than counters, so a repeated trigger enter for the same agent is counted
        /// once.
        /// </summary>
        private HashSet<Detectable> redAgents = new HashSet<Detectable>();
        private HashSet<Detectable> blueAgents = new HashSet<Detectable>();

        /// <summary>
        /// Renderer.material returns a per-renderer instance, so colour changes affect only this
        /// point.
        /// </summary>
        private Material myMaterial;

        /// <summary>
        /// Both when each set is non-empty, otherwise the single team present, otherwise None.
        /// </summary>
        public Team CurrentTeam
        {
            get
            {
                bool hasRed = redAgents.Count > 0;
                bool hasBlue = blueAgents.Count > 0;

                if (hasRed && hasBlue)
                {
                    return Team.Both;
                }

                if (hasRed)
                {
                    return Team.Red;
                }

                if (hasBlue)
                {
                    return Team.Blue;
                }

                return Team.None;
            }
        }
        internal Team WinningTeam { get; set; } = Team.None;

        private void Awake()
        {
            // Looked up again in SetTeamColor if it is still null.
            myMaterial = GetComponent<Renderer>().material;
        }

        private void Start()
        {
            // Add throws on a duplicate key, so Start must run only once per component.
            States.Add(CPState.Uncontested, new UncontestedState(this, CPState.Uncontested));
            States.Add(CPState.Flipping, new FlipState(this, CPState.Flipping));
            States.Add(CPState.Controlled, new ControlState(this, CPState.Controlled));
            States.Add(CPState.Overtime, new OvertimeState(this, CPState.Overtime));
            States.Add(CPState.Locked, new LockedState(this, CPState.Locked));
            States.Add(CPState.Deplete, new DepleteState(this, CPState.Deplete));
            States.Add(CPState.GameOver, new GameOverState(this, CPState.GameOver));

            // Seeds both teams so that the indexer reads in UpdateProgress and AddBonusProgress do
            // not throw.
            flipProgress[Team.Red] = 0f;
            flipProgress[Team.Blue] = 0f;
            captureProgress[Team.Red] = 0f;
            captureProgress[Team.Blue] = 0f;
        }

        internal void StartGame()
        {
            // The match begins in Locked; the other states are reached from the state objects.
            EnableState(CPState.Locked);
        }

        private void Update()
        {
            // Nothing advances before the game starts, including agents already counted inside the
            // trigger.
            if (!GameManager.Instance.GameStarted)
            {
                return;
            }

            foreach (var s in States.Values)
            {
                if (s.Enabled)
                {
                    s.Update();
                }

            }

        }

        internal void AddBonusProgress(Team team, float bonusPercent)
        {
            ShowProgress();

            // Example: a bonus of 10 with controlTime 120 adds 12 units, so a team at 110 is
            // capped at 120 and wins.
            float bonusTime = (bonusPercent / 100f) * controlTime;
            captureProgress[team] = Mathf.Min(captureProgress[team] + bonusTime, controlTime);

            UpdateProgress(team);

            // Checked after the UI update, so the full bar is drawn before GameOver is enabled.
            if (captureProgress[team] >= controlTime)
            {
                WinningTeam = team;
                EnableState(CPState.GameOver);
            }
        }

        internal void UpdateIcon()
        {
            // Locked takes priority over ownership when choosing the icon.
            if (States[CPState.Locked].Enabled)
            {
                References.Img_status.sprite = References.Icon_lock;
                return;
            }
            if (LastControl == Team.None)
            {
                References.Img_status.sprite = References.Icon_tree;
            }
            else
            {
                // Any LastControl other than None and Blue, including Both, shows the fox icon.
                References.Img_status.sprite = LastControl == Team.Blue ? References.Icon_rabbit : References.Icon_fox;
            }
        }

        internal void ShowFlipProgress(Team team)
        {
            References.Flip_progress_background.SetActive(true);
            // For None or Both only the background turns on, and currentFlipProgress keeps its
            // previous bar.
            switch (team)
            {
                case Team.Red:
                    References.Img_blue_flip_progress.gameObject.SetActive(false);
                    References.Img_red_flip_progress.gameObject.SetActive(true);
                    currentFlipProgress = References.Img_red_flip_progress;
                    break;
                case Team.Blue:
                    References.Img_red_flip_progress.gameObject.SetActive(false);
                    References.Img_blue_flip_progress.gameObject.SetActive(true);
                    currentFlipProgress = References.Img_blue_flip_progress;
                    break;
            }
        }

        internal void ShowOvertimeProgress()
        {
            References.Obj_Overtime.gameObject.SetActive(true);
            References.Img_overtime_progress_01.gameObject.SetActive(true);
            References.Img_overtime_progress_02.gameObject.SetActive(true);

        }

        internal void HideOvertimeProgress()
        {
            References.Obj_Overtime.gameObject.SetActive(false);
            References.Img_overtime_progress_01.gameObject.SetActive(false);
            References.Img_overtime_progress_02.gameObject.SetActive(false);

        }

        internal void HideFlipProgress()
        {
            References.Img_red_flip_progress.gameObject.SetActive(false);
            References.Img_blue_flip_progress.gameObject.SetActive(false);
            References.Flip_progress_background.SetActive(false);
            currentFlipProgress = null;
        }

        internal void UpdateFlipProgress(Team team)
        {
            // Returns early after HideFlipProgress or before any ShowFlipProgress call.
            if (currentFlipProgress == null)
            {
                return;
            }
            // Example: progress 50 gives 0.5, so fill is 0.097 + 0.5 × 0.811 ≈ 0.503.
            float progress = Mathf.Clamp01(flipProgress[team] / 100f);
            currentFlipProgress.fillAmount = Mathf.Lerp(flipFillMin, flipFillMax, progress);
        }

        internal void UpdateProgress(Team team)
        {
            // Guards against a controlTime of zero or less, so the division never divides by zero.
            float cap = Mathf.Max(0.0001f, controlTime);
            // Example: 30 of 120 gives 25.0%; the invariant culture keeps a dot as the decimal
            // separator on every system.
            float percent = Mathf.Clamp01(captureProgress[team] / cap) * 100f;

            switch (team)
            {
                case Team.Red:
                    References.Txt_progress_red.text = percent.ToString("F1", CultureInfo.InvariantCulture) + "%";
                    References.Img_red_progress.fillAmount = Mathf.Clamp01(captureProgress[team] / cap);
                    break;

                case Team.Blue:
                    References.Txt_progress_blue.text = percent.ToString("F1", CultureInfo.InvariantCulture) + "%";
                    References.Img_blue_progress.fillAmount = Mathf.Clamp01(captureProgress[team] / cap);
                    break;
            }
        }


        internal void ShowProgress()
        {
            References.Txt_progress_blue.gameObject.SetActive(true);
            References.Txt_progress_red.gameObject.SetActive(true);
            References.Img_blue_progress.gameObject.SetActive(true);
            References.Img_blue_progress_background.gameObject.SetActive(true);
            References.Img_red_progress.gameObject.SetActive(true);
            References.Img_red_progress_background.gameObject.SetActive(true);
        }

        internal void ShowMessage()
        {
            References.Txt_msg.gameObject.SetActive(true);
            References.Txt_timer.gameObject.SetActive(true);
        }

        internal void HideMessage()
        {
            References.Txt_msg.gameObject.SetActive(false);
            References.Txt_timer.gameObject.SetActive(false);
        }


        private void OnTriggerEnter(Collider other)
        {
            // Dead agents and colliders without a live Agent are not counted; agents whose team is
            // neither Red nor Blue are ignored.
            if (other.TryGetComponent(out Agent agent) && agent.IsAlive)
            {
                Detectable detectable = agent.MyDetectable;
                if (detectable == null)
                {
                    return;
                }
                if (detectable.TeamID == Team.Red)
                {
                    redAgents.Add(detectable);
                }
                else if (detectable.TeamID == Team.Blue)
                {
                    blueAgents.Add(detectable);
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent(out Agent agent))
            {
                Detectable detectable = agent.MyDetectable;
                if (detectable == null)
                {
                    return;
                }
                // Removed from both sets, with no alive check, so an agent that changed state
                // while inside is still cleared.
                redAgents.Remove(detectable);
                blueAgents.Remove(detectable);
            }
            else if (other.TryGetComponent(out Detectable detectable))
            {
                // Fallback for a collider that carries a Detectable but no Agent.
                redAgents.Remove(detectable);
                blueAgents.Remove(detectable);
            }

        }
        /// <summary>
        /// Lets a dead agent stop counting toward CurrentTeam while its collider is still inside
        /// the trigger.
        /// </summary>
        void ICaptureable.NotifyAgentDeath(Detectable detectable)
        {
            if (redAgents.Contains(detectable))
            {
                redAgents.Remove(detectable);
            }
            else if (blueAgents.Contains(detectable))
            {
                blueAgents.Remove(detectable);
            }
        }

        private void OnPointChanged(CPState newState)
        {
            // A throwing handler is logged instead of breaking the state change; handlers after it
            // in the invocation list are skipped.
            try
            {
                PointChanged?.Invoke(newState);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[{gameObject.name}] Exception in PointChanged event: {e.Message}");
            }
        }

        internal void EnableState(CPState state)
        {
            // The state is enabled before UpdateIcon runs, because UpdateIcon reads the Locked
            // state's Enabled flag.
            States[state].Enable();
            OnPointChanged(state);
            UpdateIcon();
        }

        internal void DisableState(CPState state)
        {
            States[state].Disable();
            UpdateIcon();
        }

        internal void SetTeamColor()
        {
            SetTeamColor(CurrentTeam);
        }

        internal void SetTeamColor(Team team)
        {
            // Both and None fall through to the neutral colour.
            Color color = References.Color_neutral;

            switch (team)
            {
                case Team.Red:
                    color = References.Color_red;
                    break;
                case Team.Blue:
                    color = References.Color_blue;
                    break;
            }

            if (myMaterial == null)
            {
                myMaterial = GetComponent<Renderer>().material;
            }

            // Writes the first of the two colour properties the shader exposes; if it has neither,
            // the colour is left unchanged.
            if (myMaterial.HasProperty("_BaseColor"))
                myMaterial.SetColor("_BaseColor", color);
            else if (myMaterial.HasProperty("_Color"))
                myMaterial.SetColor("_Color", color);
        }

    }
}
