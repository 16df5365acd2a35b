/*
 * Power-up that takes a sequential ID on Awake, registers under that ID with the game manager, and
 * picks one buff by a weighted random roll over its proc chances.
 */
using System;
using UnityEngine;

namespace AIGame.Core
{

    [Serializable]
    class BuffProc
    {
        public Buff Buff;
        public float ProcChance;
    }

    class PowerUp : MonoBehaviour
    {
        public int PowerUpID { get; private set; }
        /// <summary>
        /// Static counter shared by all power-ups, so the first ID handed out is 1.
        /// </summary>
        static int nextID = 1;

        [SerializeField]
        private BuffProc[] buffs;

        private void Awake()
        {
            PowerUpID = nextID++;
            GameManager.Instance.PowerUps.Add(PowerUpID, this);
        }
        internal Buff GetBuff()
        {
            float totalProcChance = 0f;
            foreach (var buff in buffs)
            {
                // Null buffs and non-positive chances are skipped in both passes so the weights
                // match.
                if (buff?.Buff == null || buff.ProcChance <= 0f) continue;
                totalProcChance += buff.ProcChance;
            }

            if (totalProcChance <= 0f) return null;

            // Example: chances 1 and 3 give a total of 4; a roll of 2.5 passes cumulative 1, stops
            // at 4 and returns the second buff.
            float roll = UnityEngine.Random.value * totalProcChance;
            float cumulative = 0f;

            foreach (var buff in buffs)
            {
                if (buff?.Buff == null || buff.ProcChance <= 0f) continue;
                cumulative += buff.ProcChance;
                if (roll < cumulative) return buff.Buff;
            }

            return null;
        }


    }
}
