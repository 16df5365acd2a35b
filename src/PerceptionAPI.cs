using UnityEngine;

namespace AIGame.Core
{
    /// <summary>A flag the agent has seen within its current line of sight.</summary>
    public readonly struct PerceivedFlag
    {
        /// <summary>
        /// Values are copied when seen; Frame records when, so a reader can tell how old the
        /// position is.
        /// </summary>
        public readonly Vector3 Position;
        public readonly Team Team;
        public readonly int Frame;

        internal PerceivedFlag(Vector3 pos, Team team, int frame) { Position = pos; Team = team; Frame = frame; }
    }

    /// <summary>An enemy agent the agent has seen within its current line of sight.</summary>
    public readonly struct PerceivedAgent
    {
        /// <summary>
        /// Id matches the seen agent's AgentID.
        /// </summary>
        public readonly int Id;
        public readonly Vector3 Position;
        public readonly int Frame;

        internal PerceivedAgent(int id, Vector3 pos, int frame) { Id = id; Position = pos; Frame = frame; }
    }

    /// <summary>A power-up the agent has sensed within its sensing radius.</summary>
    public readonly struct PerceivedPowerUp
    {
        /// <summary>
        /// Id is the value to pass to TryConsumePowerup when claiming this pickup.
        /// </summary>
        public readonly int Id;
        public readonly Vector3 Position;
        public readonly int Frame;

        internal PerceivedPowerUp(int id, Vector3 pos, int frame) { Id = id; Position = pos; Frame = frame; }
    }
}
