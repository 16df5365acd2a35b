/*
 * Flag state with only a name; every hook keeps the empty base behaviour.
 */
using UnityEngine;

namespace AIGame.Core
{
    internal class Contested : FlagState
    {

        public Contested(Flag parent) : base(parent, "Contested")
        {
        }


    }
}
