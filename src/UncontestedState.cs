namespace AIGame.Core
{
    using UnityEngine;

    /// <summary>
    /// Idle state: waits until exactly one team stands on the point, then hands over to Flipping or
    /// Controlled.
    /// </summary>
    internal class UncontestedState : ControlPointState
    {
        internal UncontestedState(ControlPoint cp, CPState name) : base(cp, name) { }

        // Change icon and color to a default mode
        internal override void Enable()
        {
            base.Enable();
            cp.SetTeamColor(Team.None);
        }

        internal override void Update()
        {
            Team currentTeam = cp.CurrentTeam;

            // Nobody present, or both teams contesting, leaves the point idle.
            if (currentTeam == Team.None || currentTeam == Team.Both)
                return;

            // No one has controlled this cp since the start of the game
            // Start capturing with the corresponding team
            if (cp.LastControl == Team.None)
            {
                cp.EnableState(CPState.Flipping);
                cp.DisableState(this.MyState);
                return;
            }

            // Whoever controlled this cp last, is the one
            // that will start the capturing process
            if (currentTeam == cp.LastControl)
            {
                // Guarded so Controlled's Enable is not rerun, which would reset its touch timer
                // and overtime flag.
                if (!cp.States[CPState.Controlled].Enabled)
                    cp.EnableState(CPState.Controlled);

                cp.DisableState(this.MyState);
                return;
            }
            else
            {
                cp.EnableState(CPState.Flipping);
                cp.DisableState(this.MyState);
            }

            base.Update();
        }
    }
}
