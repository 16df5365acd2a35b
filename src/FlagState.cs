/*
 * Base for flag states: each holds its Flag and a name, and the Enter, Execute and Exit hooks do
 * nothing by default.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AIGame.Core
{
    internal abstract class FlagState
    {

        protected Flag parent;
        private string name;

        public FlagState(Flag parent, string name)
        {
            this.parent = parent;
            this.name = name;
        }
        internal virtual void Enter()
        {

        }
        internal virtual void Execute()
        {

        }

        internal virtual void Exit()
        {

        }

    }
}
