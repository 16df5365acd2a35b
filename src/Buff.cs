/*
 * Status effects are assets used as templates: Apply clones the asset, binds the clone to an
 * agent, runs the subclass setup and hands the clone to the agent. Each Execute call runs the
 * per-tick hook and counts down by frame time, removing the clone when time runs out; Remove runs
 * its teardown only once.
 */
using UnityEngine;

namespace AIGame.Core
{
    // Status Effect - Buffs / Debuffs for agents
    public abstract class Buff : ScriptableObject

    {
        [field: SerializeField]
        public float lifeTime { get; private set; }

        [field: SerializeField]
        public string BuffName { get; private set; }

        public float timeRemaining { get; internal set; }

        internal bool IsActive { get; set; } = false;

        internal Agent agent;

        protected abstract void OnApply(Agent agent);

        internal virtual void Apply(Agent agent)
        {
            // Cloning keeps per-agent state such as the timer off the shared asset.
            Buff buffInstance = Instantiate(this);

            buffInstance.agent = agent;
            buffInstance.IsActive = true;
            buffInstance.timeRemaining = buffInstance.lifeTime;

            buffInstance.OnApply(agent);

            agent.ApplyBuff(buffInstance);
        }

        protected virtual void OnExecute() { }
        protected virtual void OnRemove() { }

        internal virtual void Execute()
        {
            if (!IsActive) { return; }

            OnExecute();

            timeRemaining -= Time.deltaTime;

            if (timeRemaining <= 0)
            {
                Remove();
            }
        }

        internal virtual void Remove()
        {
            // This guard stops a second Remove, for example expiry followed by a manual removal,
            // from repeating the teardown.
            if (!IsActive) { return; }
            IsActive = false;

            OnRemove();
            if (agent != null)
            {
                agent.RemoveBuff(this);
            }
        }

        public float GetTimeRemaining()
        {
            return timeRemaining;
        }
    }
}
