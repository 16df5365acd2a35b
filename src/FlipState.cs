/*
 * Fills one team's flip bar while that team alone stands on the point, at 100 units per
 * CaptureTime seconds. A full bar moves the point to Controlled. Both teams present pauses the
 * bar, and moves to Overtime if overtime is already running. Any other case hands over to Deplete.
 */
namespace AIGame.Core
{
    using UnityEngine;

    internal class FlipState : ControlPointState
    {
        private Team currentTeam;
        private bool completed;

        internal FlipState(ControlPoint cp, CPState name) : base(cp, name) { }

        /// <summary>
        /// The team standing on the point at enable time is fixed as the flipping team for this
        /// activation.
        /// </summary>
        internal override void Enable()
        {
            base.Enable();

            currentTeam = cp.CurrentTeam;
            cp.ShowFlipProgress(currentTeam);

            completed = false;
        }

        internal override void Disable()
        {
            cp.HideFlipProgress();

            // The bars are cleared only after a completed flip. An interrupted flip keeps its
            // progress so DepleteState can drain it or a later flip can resume it.
            if (completed)
            {
                cp.flipProgress[Team.Blue] = 0f;
                cp.flipProgress[Team.Red] = 0f;
            }

            base.Disable();
        }

        internal override void Update()
        {
            if (cp.CurrentTeam == currentTeam)
            {
                float dt = UnityEngine.Time.deltaTime;

                // 100 units of progress to complete => rate per second = 100 / CaptureTime
                float denom = UnityEngine.Mathf.Max(0.0001f, cp.CaptureTime);
                // Example: with a CaptureTime of 5, the rate is 20 per second, so an empty bar
                // fills in 5 seconds.
                float ratePerSecond = 100f / denom;

                // Apply this frame’s delta
                cp.flipProgress[currentTeam] = UnityEngine.Mathf.Min(
                    cp.flipProgress[currentTeam] + ratePerSecond * dt,
                    100f
                );

                cp.UpdateFlipProgress(currentTeam);

                if (cp.flipProgress[currentTeam] >= 100f)
                {
                    completed = true;
                    // Flipping is disabled before Controlled is enabled, so the cleared bars are
                    // in place when ControlState picks the new holder.
                    cp.DisableState(MyState);
                    cp.EnableState(CPState.Controlled);
                }
            }
            else if (cp.CurrentTeam == Team.Both)
            {
                if (cp.OTActive)
                    cp.EnableState(CPState.Overtime);
            }
            else
            {
                // Reached when the point is empty or held only by the other team.
                cp.DisableState(MyState);
                cp.EnableState(CPState.Deplete);
            }

            base.Update();
        }
    }
}
