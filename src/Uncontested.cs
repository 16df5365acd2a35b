/*
 * Idle flag state: it asks for Acquire only when exactly one team is in range and that team is not
 * the flag's own team.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Uncontested : FlagState
    {

        internal Uncontested(Flag parent) : base(parent, "Uncontested")
        {
        }

        internal override void Enter()
        {
            base.Enter();

        }

        internal override void Execute()
        {
            // Excludes the owning team, so defenders standing on their flag do not start filling
            // the bar.
            if (parent.CurrentTeam != Team.None && parent.CurrentTeam != Team.Both && parent.CurrentTeam != parent.TeamID)
            {
                parent.SetCondition(Flag.FlagCondition.Acquire);
            }
        }
    }
}
