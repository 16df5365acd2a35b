/*
 * A capture-the-flag flag driven by a table-based state machine. Each Update applies the condition
 * set in the previous frame, clears it, and then runs the current state's Execute, which may set
 * the next condition. Trigger events keep per-team sets of live agents, which give CurrentTeam,
 * and a set of carriers that Carried draws from. PickUp, Drop and ResetFlag change colliders,
 * physics and status, then report to CaptureTheFlag. FlagCarrier and FlagZone call in from outside
 * the states.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AIGame.Core
{
    internal class Flag : MonoBehaviour, ICaptureable
    {
        /// <summary>
        /// Keyed by state instance and condition; a condition with no entry for the current state
        /// is discarded.
        /// </summary>
        protected Dictionary<(FlagState, FlagCondition), FlagState> transitions = new Dictionary<(FlagState, FlagCondition), FlagState>();
        protected FlagState currentState;
        /// <summary>
        /// Only the last SetCondition call before the next Update counts.
        /// </summary>
        private FlagCondition currentCondition = FlagCondition.None;

        internal FlagCarrier FlagCarrier { get; set; }
        internal FlagStatus CurrentStatus { get; set; }

        /// <summary>
        /// Filled only with carriers whose agent was alive on entering; emptied on pickup.
        /// </summary>
        internal HashSet<FlagCarrier> PossibleCarriers { get; set; } = new HashSet<FlagCarrier>();
        [field: SerializeField] internal Team TeamID { get; set; }

        /// <summary>
        /// Used by Acquiring and Depleting as the seconds needed to fill or drain the bar.
        /// </summary>
        internal float CaptureTime { get; private set; } = 5f;
        [field: SerializeField] internal Image img_progress { get; private set; }
        [field: SerializeField] internal Image img_progress_background { get; private set; }

        internal bool PickedUp { get; private set; }

        /// <summary>
        /// Depleting compares the flag's position with this to choose Cancel or Uncontest;
        /// PlaceInZone moves it.
        /// </summary>
        internal Vector3 StartPos { get; private set; }

        [field: SerializeField] public Collider[] Colliders { get; set; }

        private HashSet<Detectable> redAgents = new HashSet<Detectable>();
        private HashSet<Detectable> blueAgents = new HashSet<Detectable>();

        internal Rigidbody MyRigidbody { get; private set; }

        /// <summary>
        /// Both when each set is non-empty, otherwise the single team present, otherwise None.
        /// </summary>
        internal Team CurrentTeam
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

        /// <summary>
        /// Written by Acquiring.Enter, so Depleting can hand the flag back to the team that was
        /// filling it.
        /// </summary>
        internal Team LastOwner { get; set; } = Team.None;

        private void Awake()
        {
            MyRigidbody = GetComponent<Rigidbody>();

            // Taken before any PlaceInZone call, which replaces it.
            StartPos = transform.position;

            Uncontested uncontested = new Uncontested(this);
            Acquiring acquiring = new Acquiring(this);
            Depleting depleting = new Depleting(this);
            Carried carried = new Carried(this);
            Dropped dropped = new Dropped(this);
            Capture capture = new Capture(this);
            Return flagReturn = new Return(this);

            // Capture has no incoming entry, so that state's behaviour runs only if ChangeState
            // targets it directly.
            AddTransition(uncontested, FlagCondition.Acquire, acquiring);
            AddTransition(depleting, FlagCondition.Acquire, acquiring);
            AddTransition(depleting, FlagCondition.Uncontest, uncontested);
            AddTransition(depleting, FlagCondition.Cancel, dropped);

            AddTransition(acquiring, FlagCondition.Pickup, carried);
            AddTransition(acquiring, FlagCondition.Deplete, depleting);
            AddTransition(acquiring, FlagCondition.Return, flagReturn);

            AddTransition(carried, FlagCondition.Uncontest, uncontested);
            AddTransition(carried, FlagCondition.Dropped, dropped);

            AddTransition(dropped, FlagCondition.Acquire, acquiring);

            AddTransition(capture, FlagCondition.Uncontest, uncontested);
            AddTransition(flagReturn, FlagCondition.Uncontest, uncontested);

            // The first call, so there is no previous state to exit.
            ChangeState(uncontested);
        }

        private void Update()
        {
            Execute();
        }

        internal void PickUp(FlagCarrier flagCarrier)
        {
            FlagCarrier = flagCarrier;
            PickedUp = true;
            // Disabled colliders stop trigger events while the flag is carried.
            foreach (Collider col in Colliders)
            {
                col.enabled = false;
            }

            // 0.1 is the start of Acquiring's visible fill range, so the next acquisition starts
            // from zero progress.
            img_progress.fillAmount = 0.1f;
            // Cleared because disabling the colliders means no exit events will arrive for those
            // agents.
            redAgents.Clear();
            blueAgents.Clear();
            PossibleCarriers.Clear();

            MyRigidbody.isKinematic = true;

            CaptureTheFlag.Instance.OnFlagPickedUp(TeamID);

            CurrentStatus = FlagStatus.Pickedup;
        }

        internal void ShowProgress()
        {
            img_progress.enabled = true;
            img_progress_background.enabled = true;
        }

        internal void HideProgress()
        {
            img_progress.enabled = false;
            img_progress_background.enabled = false;
        }

        internal void Drop()
        {
            PickedUp = false;
            FlagCarrier = null;
            foreach (Collider col in Colliders)
            {
                col.enabled = true;
                // Pole colliders become solid while the flag lies loose; ResetFlag turns them back
                // into triggers.
                if (col.tag == "Pole")
                {
                    col.isTrigger = false;
                }
            }

            // From Carried this moves the machine to Dropped. The call repeated inside
            // Dropped.Enter is cleared by Execute right after the transition.
            SetCondition(FlagCondition.Dropped);

            // Reported once: the second call, from Dropped.Enter, finds the flag already dropped.
            if (CurrentStatus != FlagStatus.Dropped)
                CaptureTheFlag.Instance.OnFlagDropped(TeamID);

            CurrentStatus = FlagStatus.Dropped;
        }

        private void ResetFlag()
        {
            foreach (Collider col in Colliders)
            {
                col.enabled = true;
                // Pole colliders go back to being triggers at base.
                if (col.tag == "Pole")
                {
                    col.isTrigger = true;
                }
            }
            transform.SetParent(null);
            PickedUp = false;
            img_progress.fillAmount = 0.1f;
            // From Carried or Depleting this leads to Uncontested. From Capture or Return the
            // request is cleared after Enter, so their Execute requests it again.
            SetCondition(FlagCondition.Uncontest);

            CurrentStatus = FlagStatus.OnBase;

            MyRigidbody.isKinematic = true;
        }

        internal void PlaceInZone(Vector3 position)
        {
            transform.position = position;
            StartPos = position;
            // A quaternion of (0, 0, 0, 1) is the identity rotation.
            transform.rotation = new Quaternion(0, 0, 0, 1);
        }

        internal void Captured()
        {
            ResetFlag();
            CaptureTheFlag.Instance.OnFlagCaptured(TeamID);
        }

        internal void Returned()
        {
            ResetFlag();
            CaptureTheFlag.Instance.OnFlagReturned(TeamID);
        }

        private void Execute()
        {
            // Order matters: the condition from the previous frame is applied, then cleared, so
            // any condition set by Enter during the transition is dropped. Example: Acquiring
            // requests Pickup in frame N; in frame N+1 Carried.Enter runs, then Carried.Execute.
            ProcessTransitions();
            currentCondition = FlagCondition.None;
            currentState.Execute();
        }

        private void ProcessTransitions()
        {
            if (transitions.TryGetValue((currentState, currentCondition), out FlagState newState))
            {
                ChangeState(newState);
            }
        }

        protected void ChangeState(FlagState newState)
        {
            // Exit of the old state runs before Enter of the new one, so a UI element hidden on
            // exit can be shown again on enter.
            currentState?.Exit();
            currentState = newState;
            currentState.Enter();
        }

        protected void AddTransition(FlagState from, FlagCondition condition, FlagState to)
        {
            // A repeated state and condition pair replaces the earlier target.
            transitions[(from, condition)] = to;
        }

        internal void SetCondition(FlagCondition condition)
        {
            currentCondition = condition;
        }

        private void OnTriggerEnter(Collider other)
        {
            // A Kill-tagged trigger returns the flag, whatever state it is in.
            if (other.gameObject.tag == "Kill")
            {
                Returned();
            }

            if (other.TryGetComponent(out Detectable detectable))
            {
                // A Detectable without an Agent counts as not alive and is ignored.
                bool isAlive = false;
                if (other.TryGetComponent<Agent>(out Agent agent))
                {
                    isAlive = agent.IsAlive;
                }
                if (isAlive)
                {
                    if (detectable.TeamID == Team.Red)
                    {
                        redAgents.Add(detectable);
                    }
                    else if (detectable.TeamID == Team.Blue)
                    {
                        blueAgents.Add(detectable);
                    }

                    if (other.TryGetComponent(out FlagCarrier carrier))
                    {
                        PossibleCarriers.Add(carrier);
                    }
                }

            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Removed with no alive check, so agents that died inside are cleared too.
            if (other.TryGetComponent(out Detectable detectable))
            {
                redAgents.Remove(detectable);
                blueAgents.Remove(detectable);
            }

            if (other.TryGetComponent(out FlagCarrier carrier))
            {
                PossibleCarriers.Remove(carrier);
            }
        }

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

            // Also drops the dead agent from the carrier candidates, so Carried cannot hand the
            // flag to it.
            if (detectable.gameObject.TryGetComponent(out FlagCarrier carrier))
            {
                PossibleCarriers.Remove(carrier);
            }
        }

        public enum FlagCondition
        {
            None,
            Acquire,
            Deplete,
            Pickup,
            Capture,
            Uncontest,
            Dropped,
            Return,
            Cancel
        }

        public enum FlagStatus
        {
            OnBase,
            Pickedup,
            Dropped
        }
    }
}
