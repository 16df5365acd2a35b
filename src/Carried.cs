/*
 * Flag state that, on entry, attaches the flag to a carrier standing in its trigger and records
 * the pickup.
 */
using System.Linq;
using UnityEngine;

namespace AIGame.Core
{
    internal class Carried : FlagState
    {

        internal Carried(Flag parent) : base(parent, "Carried")
        {
        }

        internal override void Enter()
        {

            // First throws on an empty set, and a HashSet gives no order, so any registered
            // carrier may be chosen.
            FlagCarrier flagCarrier = parent.PossibleCarriers.First();

            flagCarrier.PickUpFlag(parent);
            parent.PickUp(flagCarrier);
            base.Enter();
        }


    }
}
