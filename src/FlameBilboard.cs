/*
 * Turns the object each frame toward the main camera around the vertical axis only, by aiming at a
 * point set to its own height.
 */
using UnityEngine;

namespace AIGame.Core
{
    class FlameBilboard : MonoBehaviour
    {
        private Camera target;

        void Awake()
        {
            target = Camera.main;
        }

        void LateUpdate()
        {
            Vector3 pos = target.transform.position;
            pos.y = transform.position.y;

            transform.LookAt(pos);
        }
    }
}
