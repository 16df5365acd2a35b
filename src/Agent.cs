/*
 * Base Unity component for game agents: on Awake it takes a sequential ID, caches its Detectable,
 * marks itself alive and indexes child particle systems by name for visual effects. Buffs enter
 * through ApplyBuff and run each Update while their IsActive is true. RemoveBuff only queues a
 * buff, which leaves the active list after that Update's execution pass. Once IsAlive is false,
 * Update calls Remove on each active buff and empties both lists. Subclasses supply speed handling
 * and respawning.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AIGame.Core
{
    public abstract class Agent : MonoBehaviour
    {
        internal event System.Action<Buff> BuffApplied;
        private void OnBuffApplied(Buff buff)
        {
            // A throwing subscriber is logged as a warning and swallowed, so the buff list change
            // that raised the event still stands.
            try { BuffApplied?.Invoke(buff); }
            catch (System.Exception e) { Debug.LogWarning($"[{this.gameObject.name}] Exception in BuffApplied event: {e.Message}"); }
        }

        internal event System.Action<Buff> BuffRemoved;
        private void OnBuffRemoved(Buff buff)
        {
            try { BuffRemoved?.Invoke(buff); }
            catch (System.Exception e) { Debug.LogWarning($"[{this.gameObject.name}] Exception in BuffRemoved event: {e.Message}"); }
        }

        private List<Buff> activeBuffs = new();
        private List<Buff> expiredBuffs = new();
        private Dictionary<string, ParticleSystem> effects = new Dictionary<string, ParticleSystem>();

        /// <summary>
        /// Static, so one counter is shared by every Agent subclass; IDs start at 1 and grow by one
        /// per Awake for the life of the process.
        /// </summary>
        private static int nextId = 1;
        public int AgentID { get; private set; }

        /// <summary>
        /// The detectable component attached to this agent.
        /// </summary>
        public Detectable MyDetectable { get; private set; }

        /// <summary>
        /// Whether this agent is currently alive.
        /// </summary>
        public bool IsAlive { get; internal set; }

        internal virtual void Awake()
        {
            AgentID = nextId++;
            MyDetectable = GetComponent<Detectable>();
            IsAlive = true;

            //Put effects into dictionary
            var childEffects = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem effect in childEffects)
            {
                // Dictionary.Add throws on a repeated key, so two child particle systems with the
                // same name stop Awake here; names must be unique.
                effects.Add(effect.name, effect);
            }
        }

        internal virtual void ApplyBuff(Buff buff)
        {
            // Null and already-active buffs are ignored and raise no BuffApplied event.
            if (buff != null && !activeBuffs.Contains(buff))
            {
                activeBuffs.Add(buff);
                OnBuffApplied(buff);
            }
        }

        internal virtual void RemoveBuff(Buff buff)
        {
            if (buff != null)
            {
                // The buff is not checked against activeBuffs, so BuffRemoved fires even for a
                // buff that was never applied; List.Remove later simply finds nothing.
                expiredBuffs.Add(buff);
                OnBuffRemoved(buff);
            }
        }

        public virtual IReadOnlyList<Buff> GetActiveBuffs()
        {
            return activeBuffs.AsReadOnly();
        }

        internal virtual void Update()
        {
            // Dead agents neither execute buffs nor raise BuffRemoved for the buffs cleared here.
            if (IsAlive == false)
            {
                //Force buffs to execute their cleanup code
                foreach (Buff buff in activeBuffs)
                {
                    buff.Remove();
                }
                activeBuffs.Clear();
                expiredBuffs.Clear();
                return;
            }

            // A buff queued by RemoveBuff before or during this loop is still executed once if
            // IsActive, because expired buffs are dropped only afterwards.
            for (int i = 0; i < activeBuffs.Count; i++)
            {
                if (activeBuffs[i] != null)
                {
                    if (activeBuffs[i].IsActive == true)
                    {
                        activeBuffs[i].Execute();
                    }
                }
            }

            foreach (Buff buff in expiredBuffs)
            {
                activeBuffs.Remove(buff);
            }
            expiredBuffs.Clear();
        }

        protected bool TryConsumePowerup(int id)
        {
            // Decided by the GameManager singleton, which receives this agent and the power-up id.
            return GameManager.Instance.TryConsumePowerUp(this, id);
        }

        /// <summary>
        /// Activates the visual effect and starts playing it.
        /// </summary>
        /// <param name="effect">The name of the effect to play.</param>
        internal void ApplyVisualEffect(string effect)
        {
            //Activate game object
            effects[effect].gameObject.SetActive(true);

            //Start effect
            effects[effect].Play();
        }

        /// <summary>
        /// Stops playing the visual effect and deactivates it.
        /// </summary>
        /// <param name="effect">The name of the effect to stop.</param>
        internal void RemoveVisualEffect(string effect)
        {
            //Stop effect
            effects[effect].Stop();

            //Deactivate game object
            effects[effect].gameObject.SetActive(false);
        }

        internal abstract void SetSpeed(float speed);
        internal abstract float GetSpeed();
        internal abstract void Respawn(Vector3 spawnPosition);
    }
}
