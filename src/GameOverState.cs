/*
 * Ends the match for a control point and sets its winner. A winner already set is kept; otherwise
 * the last team to hold the point wins. It fills the winner's bar, stops the competing states and
 * notifies GameManager.
 */
namespace AIGame.Core
{
    using UnityEngine;

    internal class GameOverState : ControlPointState
    {
        internal GameOverState(ControlPoint cp, CPState name) : base(cp, name) { }

        /// <summary>
        /// Does nothing, and leaves Enabled false, before the game has started.
        /// </summary>
        internal override void Enable()
        {
            // Prevent running when the game hasn't started
            if (!GameManager.Instance.GameStarted)
                return;

            base.Enable();

            // A winner set earlier is kept; otherwise the last holder of the point wins.
            cp.WinningTeam = cp.WinningTeam != Team.None ? cp.WinningTeam : cp.LastControl;

            cp.captureProgress[cp.WinningTeam] = cp.ControlTime;
            cp.UpdateProgress(cp.WinningTeam);

            // Disable other states and end the game
            cp.DisableState(CPState.Flipping);
            cp.DisableState(CPState.Overtime);
            cp.DisableState(CPState.Controlled);
            cp.DisableState(CPState.Deplete);

            GameManager.Instance.GameOver();
            Debug.Log($"{cp.WinningTeam} Wins!");
        }
    }
}
