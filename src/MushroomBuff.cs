/*
 * Buff that doubles the agent's speed and shows a speed effect, then restores the speed saved at
 * apply time when removed.
 */
using UnityEngine;

namespace AIGame.Core
{
    [CreateAssetMenu(menuName = "Buffs/MushroomBuff")]
    class MushroomBuff : Buff
    {
        /// <summary>
        /// Writing this back on removal overwrites any speed changes made in the meantime.
        /// </summary>
        private float originalSpeed;

        protected override void OnApply(Agent agent)
        {
            originalSpeed = agent.GetSpeed();
            agent.SetSpeed(originalSpeed * 2);
            agent.ApplyVisualEffect("Speed");
        }

        protected override void OnRemove()
        {
            agent.SetSpeed(originalSpeed);
            agent.RemoveVisualEffect("Speed");
        }
    }
}
