/*
 * Keeps a static list of every enabled Detectable, adding each one when it is enabled and removing
 * it when it is disabled. Each entry carries a team and a type that code inside this assembly can
 * read through All.
 */
namespace AIGame.Core
{
    using System.Collections.Generic;
    using UnityEngine;
    
    public class Detectable : MonoBehaviour
    {
        static readonly List<Detectable> all = new List<Detectable>();
        internal static IReadOnlyList<Detectable> All => all;
        
        [field: SerializeField]
        public Team TeamID { get; internal set; }

        [field: SerializeField]
        internal DetectableType Type { get; set; }

        private void OnEnable()
        {
            // Guards against adding the same object twice if OnEnable runs again.
            if (!all.Contains(this))
            {
                all.Add(this);
            }
        }

        private void OnDisable()
        {
            all.Remove(this);
        }
    }
}
