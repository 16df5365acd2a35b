/*
 * A BaseAI with empty stats and behaviour that destroys its own GameObject whenever its Respawned
 * event fires, instead of coming back.
 */
using UnityEngine;

namespace AIGame.Core
{
    public class Dummy : BaseAI
    {
        protected override void ConfigureStats()
        {
        }

        protected override void ExecuteAI()
        {
        }

        protected override void StartAI()
        {
            Respawned += () => { Respawn(); };
        }

        public void Respawn()
        {
            Destroy(gameObject);
        }
    }
}
