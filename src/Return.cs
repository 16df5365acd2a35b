/*
 * Flag state that resets and reports the flag through Returned on entry, then requests Uncontest
 * each frame until the machine leaves.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Return : FlagState
    {

        internal Return(Flag parent) : base(parent, "Return")
        {
        }

        internal override void Enter()
        {
            parent.Returned();
            base.Enter();
        }

        internal override void Execute()
        {
            // Repeated because conditions set during Enter are cleared by the Flag.
            parent.SetCondition(Flag.FlagCondition.Uncontest);
        }
    }
}
