/*
 * Fills a flag's progress bar while one team stays in the flag's trigger. When the bar is full it
 * asks for Pickup if that team is not the flag's own team, and for Return if it is. If the team
 * state changes (to none, both, or the rival) for two seconds in total, it asks for Deplete
 * instead. Enter resumes from whatever fill the bar already shows.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Acquiring : FlagState
    {

        /// <summary>
        /// Seconds of capture earned so far. Enter seeds it from the bar, so a partly filled bar
        /// resumes instead of restarting.
        /// </summary>
        private float timer = 0f;
        /// <summary>
        /// The bar's visible range: progress 0 maps to startFill and progress 1 maps to endFill.
        /// </summary>
        private const float startFill = 0.1f;
        private const float endFill = 0.907f;
        /// <summary>
        /// Cleared once a condition has been requested, so later frames in this state do nothing.
        /// </summary>
        private bool running;

        /// <summary>
        /// Seconds spent with a different team state. It is not reset when the acquiring team comes
        /// back, so the two seconds add up over the whole stay.
        /// </summary>
        private float timePassed = 0f;

        private Team currentTeam = Team.None;

        public Acquiring(Flag parent) : base(parent, "Acquiring")
        {
        }

        internal override void Enter()
        {
            base.Enter();
            currentTeam = parent.CurrentTeam;

            parent.LastOwner = currentTeam;
            parent.ShowProgress();

            float currentFill = parent.img_progress.fillAmount;

            // Example with CaptureTime 5: a fill of 0.5035 gives (0.5035 - 0.1) / 0.807 = 0.5, so
            // timer starts at 2.5 s. A fill at or below 0.1 gives 0.
            float alreadyDone = Mathf.InverseLerp(startFill, endFill, currentFill);
            timer = alreadyDone * parent.CaptureTime;

            timePassed = 0f;

            running = true;
        }

        internal override void Execute()
        {
            if (!running)
            {
                return;
            }

            // Compared against the team captured at Enter. A second team joining makes CurrentTeam
            // Both, which also counts as a change.
            if (parent.CurrentTeam == currentTeam)
            {
                timer += Time.deltaTime;
                float progress = Mathf.Clamp01(timer / parent.CaptureTime);
                parent.img_progress.fillAmount = Mathf.Lerp(startFill, endFill, progress);

                if (progress >= 1f)
                {
                    running = false;
                    // CurrentTeam equals the acquiring team here, so this tests whether the flag
                    // belongs to the other side.
                    if (parent.TeamID != parent.CurrentTeam)
                    {
                        parent.SetCondition(Flag.FlagCondition.Pickup);
                    }
                    else
                    {
                        parent.SetCondition(Flag.FlagCondition.Return);
                    }
                }
            }
            else
            {
                timePassed += Time.deltaTime;
                if (timePassed >= 2f)
                {
                    running = false;
                    parent.SetCondition(Flag.FlagCondition.Deplete);
                }

            }
        }

        internal override void Exit()
        {
            parent.HideProgress();
            base.Exit();
        }
    }
}
