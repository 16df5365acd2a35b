namespace AIGame.Core
{
    using UnityEngine;

    /// <summary>
    /// Counts the holder's capture time up to ControlTime; a win needs an uncontested finish,
    /// otherwise overtime starts.
    /// </summary>
    internal class ControlState : ControlPointState
    {
        private bool triggerOverTime;
        /// <summary>
        /// Starts far in the past so the five-second contest window is not already open when the
        /// game begins.
        /// </summary>
        private float lastNonControllerTouchTime = -999f;

        internal ControlState(ControlPoint cp, CPState name) : base(cp, name) { }

        internal override void Enable()
        {
            // Whoever is on the point when this is enabled becomes the holder; an empty point
            // keeps the holder it had.
            if (cp.CurrentTeam != Team.None)
                cp.LastControl = cp.CurrentTeam;
            cp.SetTeamColor(cp.LastControl);

            cp.ShowProgress();

            cp.DisableState(CPState.Overtime);
            cp.HideOvertimeProgress();

            // Reset touch timer when we start capture
            lastNonControllerTouchTime = -999f;

            triggerOverTime = false;

            base.Enable();
            cp.UpdateIcon();
        }

        internal override void Disable()
        {
            triggerOverTime = false;
            base.Disable();
        }

        internal override void Update()
        {
            float dt = Time.deltaTime;
            float denom = Mathf.Max(0.0001f, cp.ControlTime);

            // If a non controller touches, or both teams are on the cp, record the time
            if (cp.CurrentTeam == Team.Both || (cp.CurrentTeam != Team.None && cp.CurrentTeam != cp.LastControl))
            {
                lastNonControllerTouchTime = Time.time;
            }

            // Main capture progress
            cp.captureProgress[cp.LastControl] += dt;

            // Clamp inside ControlPoint (ControlTime)
            cp.captureProgress[cp.LastControl] =
                Mathf.Min(cp.captureProgress[cp.LastControl], cp.ControlTime);


            cp.UpdateProgress(cp.LastControl);

            // If the other team gets on cp, switch to Flipping
            if (cp.CurrentTeam != cp.LastControl && cp.CurrentTeam != Team.None && cp.CurrentTeam != Team.Both)
                cp.EnableState(CPState.Flipping);

            // Check completion / overtime
            bool isCapturedTime =
                (cp.captureProgress[cp.LastControl] / denom) >= (0.999f);

            // 5-second logic
            bool nonControllerRecent = (Time.time - lastNonControllerTouchTime) <= 5f;

            if (isCapturedTime)
            {
                if (nonControllerRecent || cp.States[CPState.Flipping].Enabled)
                {
                    // OT triggers when defended or contested
                    // Pin the bar just below ControlTime for the entire OT duration
                    float overtimeFloor = cp.ControlTime * 0.999f;
                    // Pinned below ControlTime so the win only comes when overtime runs out.
                    cp.captureProgress[cp.LastControl] =
                        Mathf.Min(cp.captureProgress[cp.LastControl], overtimeFloor);
                    cp.UpdateProgress(cp.LastControl);

                    cp.EnableState(CPState.Overtime);
                    cp.DisableState(CPState.Controlled);
                }
                else
                {
                    // Uncontested and 5s without non-controller touching -> win
                    cp.captureProgress[cp.LastControl] = cp.ControlTime;
                    cp.UpdateProgress(cp.LastControl);
                    cp.EnableState(CPState.GameOver);
                }
            }

            base.Update();
        }
    }
}
