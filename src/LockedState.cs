/*
 * Defines the shared base for control point states and the locked opening state. Each state holds
 * its ControlPoint, its own CPState key and an Enabled flag. Enable and Disable refresh the
 * point's icon. Several states can be enabled at once and move control between them by calling
 * EnableState and DisableState on the point. LockedState shows a countdown until UnlockTime has
 * passed and then hands over to Uncontested.
 */
namespace AIGame.Core
{
    using System.Globalization;
    using UnityEngine;

    internal abstract class ControlPointState
    {
        protected ControlPoint cp;
        internal CPState MyState { get; private set; }
        internal bool Enabled { get; private set; }

        internal ControlPointState(ControlPoint cp, CPState name)
        {
            this.cp = cp;
            this.MyState = name;
        }

        /// <summary>
        /// Subclasses call this after or before their own setup; in both cases the icon refresh
        /// reflects the flag set here.
        /// </summary>
        internal virtual void Enable()
        {
            Enabled = true;
            cp.UpdateIcon();
        }

        internal virtual void Disable()
        {
            Enabled = false;
            cp.UpdateIcon();
        }

        internal virtual void Update() { }
    }

    internal class LockedState : ControlPointState
    {
        private float elapsed;

        internal LockedState(ControlPoint cp, CPState name) : base(cp, name) { }

        internal override void Enable()
        {
            cp.ShowMessage();
            cp.SetTeamColor(Team.None);
            base.Enable();
        }

        internal override void Update()
        {
            elapsed += Time.deltaTime;

            float timeLeft = Mathf.Max(cp.UnlockTime - elapsed, 0f);
            // Invariant culture keeps a dot as the decimal separator. Example: with an UnlockTime
            // of 10 and elapsed at 3.2, the timer shows "6.8".
            cp.References.Txt_timer.text = timeLeft.ToString("F1", CultureInfo.InvariantCulture);

            if (elapsed >= cp.UnlockTime)
            {
                // Uncontested is enabled before Locked disables itself, so the point always has an
                // active state during the handover.
                cp.EnableState(CPState.Uncontested);
                cp.DisableState(this.MyState);
            }

            base.Update();
        }

        internal override void Disable()
        {
            cp.HideMessage();
            base.Disable();
        }
    }
}
