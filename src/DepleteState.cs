/*
 * Drains a flip bar back toward neutral once the team that was filling it leaves the point. It
 * waits one second before draining. It hands back to Flipping if that same team returns, and
 * pauses while both teams stand on the point. When the bar reaches zero, control goes to
 * Controlled if someone held the point before, or to Uncontested if nobody did.
 */
namespace AIGame.Core
{
    using UnityEngine;

    internal class DepleteState : ControlPointState
    {
        private Team depleteTeam;
        private float waitTimer;
        /// <summary>
        /// False while the one-second delay is still running; it is cleared again whenever both
        /// teams are present.
        /// </summary>
        private bool startedDepleting;

        internal DepleteState(ControlPoint cp, CPState name) : base(cp, name) { }

        /// <summary>
        /// Disabling Flipping here does not clear the flip bars, because FlipState clears them only
        /// after a completed flip. The bar to drain is the one that alone is above zero. If both or
        /// neither are above zero, Blue is chosen when Blue stands on the point, otherwise Red.
        /// Example: with Red at 40 and Blue at 0, Red is drained.
        /// </summary>
        internal override void Enable()
        {
            base.Enable();

            startedDepleting = false;
            waitTimer = 0f;

            // Ensure Flipping is fully stopped/hidden
            if (cp.States[CPState.Flipping].Enabled)
                cp.DisableState(CPState.Flipping);

            // Choose which team's flip bar to deplete
            if (cp.flipProgress[Team.Red] > 0 && cp.flipProgress[Team.Blue] == 0)
                depleteTeam = Team.Red;
            else if (cp.flipProgress[Team.Blue] > 0 && cp.flipProgress[Team.Red] == 0)
                depleteTeam = Team.Blue;
            else
                depleteTeam = cp.CurrentTeam == Team.Blue ? Team.Blue : Team.Red;

            // Show the flip panel with the proper team colors
            cp.ShowFlipProgress(depleteTeam);
        }

        internal override void Update()
        {
            // SAME-TEAM early flip back
            if (cp.CurrentTeam == depleteTeam)
            {
                // The partial bar is kept, so Flipping resumes from where it left off.
                cp.DisableState(CPState.Deplete);
                cp.EnableState(CPState.Flipping);
                return;
            }

            // BOTH on cp pauses depletion
            if (cp.CurrentTeam == Team.Both)
            {
                // Both teams present resets the delay, so a full second of waiting is needed again
                // after they separate.
                startedDepleting = false;
                waitTimer = 0f;
                return;
            }

            if (!startedDepleting)
            {
                waitTimer += UnityEngine.Time.deltaTime;
                // Example: at 60 fps this needs about 60 frames before draining begins.
                if (waitTimer >= 1f)
                    startedDepleting = true;
                return;
            }

            // Reverse visuals towards Neutral
            {
                float dt = UnityEngine.Time.deltaTime;

                // rate per second = 100 / CaptureTime
                float denom = UnityEngine.Mathf.Max(0.0001f, cp.CaptureTime);
                // Example: with a CaptureTime of 10, the rate is 10 per second, so a full bar of
                // 100 drains in 10 seconds.
                float ratePerSecond = 100f / denom;

                // Reverse based ON THIS FRAME'S DELTA
                cp.flipProgress[depleteTeam] = UnityEngine.Mathf.Max(
                    cp.flipProgress[depleteTeam] - ratePerSecond * dt,
                    0f
                );

                cp.UpdateFlipProgress(depleteTeam);

                // Reached Neutral -> back to ownership/idle
                if (cp.flipProgress[depleteTeam] <= 0)
                {
                    cp.flipProgress[depleteTeam] = 0f;
                    cp.DisableState(CPState.Deplete);

                    // Controlled is enabled only if it is not already running, to avoid restarting
                    // it.
                    if (cp.LastControl != Team.None)
                    {
                        if (!cp.States[CPState.Controlled].Enabled)
                            cp.EnableState(CPState.Controlled);
                    }
                    else
                    {
                        cp.EnableState(CPState.Uncontested);
                    }
                }
                // Reached only on frames that actually drain the bar.
                base.Update();
            }
        }

    }
}
