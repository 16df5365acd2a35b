namespace AIGame.Core
{
    using UnityEngine;

    /// <summary>
    /// Final countdown after a contested capture; the holder wins when OverTime runs out while the
    /// point is held or empty.
    /// </summary>
    internal class OvertimeState : ControlPointState
    {
        // Who was in control when OT began
        private Team controllerAtStart;

        internal OvertimeState(ControlPoint cp, CPState name) : base(cp, name) { }

        internal override void Enable()
        {
            base.Enable();

            // Cache the controller at OT start
            controllerAtStart = cp.LastControl;

            // The timer only resets when overtime is not already running, so re-entering from
            // Flipping resumes it.
            if (!cp.OTActive)
            {
                cp.overTimeLeft = cp.OverTime;
                cp.OTActive = true;

                cp.ShowOvertimeProgress();
                cp.References.Img_overtime_progress_01.fillAmount = 1f;
                cp.References.Img_overtime_progress_02.fillAmount = 1f;
            }
        }

        internal override void Disable()
        {
            base.Disable();
            cp.OTActive = false;
            cp.HideOvertimeProgress();
        }

        internal override void Update()
        {
            float dt = Time.deltaTime;

            // If Controlled is active with a DIFFERENT controller than when we entered OT,
            // cancel OT.
            if (cp.States[CPState.Controlled].Enabled &&
                cp.LastControl != controllerAtStart)
            {
                cp.DisableState(CPState.Overtime);
                return;
            }

            // If GameOver somehow got enabled, bail out safely.
            if (cp.States[CPState.GameOver].Enabled)
            {
                cp.DisableState(CPState.Overtime);
                return;
            }

            // Still in OT phase: the controller must still be in control
            if (cp.CurrentTeam == cp.LastControl || cp.CurrentTeam == Team.None)
            {
                // decrement OT timer
                cp.overTimeLeft = Mathf.Max(cp.overTimeLeft - dt, 0f);

                float overTimeDenom = Mathf.Max(0.0001f, cp.OverTime);
                float progress = cp.overTimeLeft / overTimeDenom;

                cp.References.Img_overtime_progress_01.fillAmount = progress;
                cp.References.Img_overtime_progress_02.fillAmount = progress;

                if (cp.overTimeLeft <= 0f)
                {
                    cp.EnableState(CPState.GameOver);
                }

                base.Update();
                return;
            }

            // If the opposite team gets on cp, switch to Flipping
            if (cp.CurrentTeam != Team.Both &&
                cp.CurrentTeam != Team.None &&
                cp.CurrentTeam != cp.LastControl)
            {
                if (!cp.States[CPState.Flipping].Enabled)
                    cp.EnableState(CPState.Flipping);

                base.Update();
                return;
            }

            base.Update();
        }
    }
}
