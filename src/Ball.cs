/*
 * Marks a projectile as dangerous from its first frame until it collides with anything not tagged
 * "Agent". At that point it is disarmed and destroyed five seconds later.
 */
using UnityEngine;

namespace AIGame.Core
{
    public class Ball : MonoBehaviour
    {
        public bool Armed { get; set; }
        public Detectable Parent { get; set; }

        void Start()
        {
            Armed = true;
        }

        void OnCollisionEnter(Collision collision)
        {
            var go = collision.gameObject;

            // Hitting an agent leaves the ball armed and alive.
            if (go.tag != "Agent")
            {
                // destroy ball and particles after 5 seconds
                Armed = false;
                Destroy(gameObject, 5f);
            }   
        }
    }
}
