/*
 * Flag state for a flag lying loose: on entry it releases the flag from its carrier, and any
 * single team in range starts acquiring it.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Dropped : FlagState
    {

        internal Dropped(Flag parent) : base(parent, "Dropped")
        {
        }

        internal override void Enter()
        {
            parent.Drop();
            base.Enter();
        }

        internal override void Execute()
        {
            // The flag's own team also qualifies here, unlike in Uncontested; Acquiring then
            // chooses Return instead of Pickup.
            if (parent.CurrentTeam != Team.None && parent.CurrentTeam != Team.Both)
            {
                parent.SetCondition(Flag.FlagCondition.Acquire);
            }
        }
    }
}
