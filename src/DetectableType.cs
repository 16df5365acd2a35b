/*
 * Categories of detectable things: AI, players, power-ups, balls and flags.
 */
using UnityEngine;


namespace AIGame.Core
{
    enum DetectableType
    {
        AI,
        Player,
        PowerUp,
        Ball,
        Flag
    }

}
