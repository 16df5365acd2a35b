/*
 * Defines capture point states and an interface for telling capturable objects about an agent's
 * death.
 */
using UnityEngine;

namespace AIGame.Core
{
    public enum CPState
    {
        Uncontested,
        Flipping,
        Controlled,
        Overtime,
        GameOver,
        Deplete,
        Locked
    }

    interface ICaptureable
    {
        internal void NotifyAgentDeath(Detectable detectable);
    }
}
