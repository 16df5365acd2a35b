/*
 * Drains a flag's progress bar to zero over CaptureTime after the capturing team has lost hold. It
 * then asks for Cancel, which goes to Dropped, if the flag is away from its start position, or for
 * Uncontest if it is at the start. The previous owner returning asks for Acquire at any point.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Depleting : FlagState
    {

        private float startFill;
        private float elapsed = 0f;

        internal Depleting(Flag parent) : base(parent, "Depleting")
        {
        }

        internal override void Enter()
        {
            parent.ShowProgress();
            // The drain starts from the current fill. Example with CaptureTime 5: from 0.5, after
            // 2.5 s the fill is 0.25.
            startFill = parent.img_progress.fillAmount;
            elapsed = 0f;
            base.Enter();

        }

        internal override void Exit()
        {
            parent.HideProgress();
            base.Exit();
        }

        internal override void Execute()
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / parent.CaptureTime);
            parent.img_progress.fillAmount = Mathf.Lerp(startFill, 0f, t);

            if (t >= 1f)
            {
                parent.img_progress.fillAmount = 0f;
                // Unity compares Vector3 values approximately, so tiny drift still counts as being
                // at the start.
                if (parent.transform.position != parent.StartPos)
                {
                    parent.SetCondition(Flag.FlagCondition.Cancel);
                }
                else
                {
                    parent.SetCondition(Flag.FlagCondition.Uncontest);
                }

            }

            // Checked last, so it overrides a Cancel or Uncontest set in the same frame, because
            // SetCondition keeps only the latest value.
            if (parent.CurrentTeam == parent.LastOwner)
            {
                parent.SetCondition(Flag.FlagCondition.Acquire);
            }
        }
    }
}
