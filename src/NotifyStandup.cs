/*
 * Sets a static flag when an animator state using this behaviour is entered and clears it on exit.
 * Because the flag is static, every animator using this behaviour shares it.
 */
using UnityEngine;

namespace AIGame.Core
{
    class NotifyStandup : StateMachineBehaviour
    {
        public static bool JustStoodUp { get; private set; }

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            JustStoodUp = true;
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            JustStoodUp = false;
        }
    }
}
