/*
 * Flag state that resets and reports the flag through Captured on entry, then requests Uncontest
 * each frame until the machine leaves.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Capture : FlagState
    {

        public Capture(Flag parent) : base(parent, "Capture")
        {
        }

        internal override void Enter()
        {
            parent.Captured();
            base.Enter();
        }

        internal override void Execute()
        {
            // Repeated every frame because the Flag clears any condition that is set during Enter.
            parent.SetCondition(Flag.FlagCondition.Uncontest);
        }
    }
}
