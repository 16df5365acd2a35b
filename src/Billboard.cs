/*
 * Turns this object each frame, in the editor as well, so it faces the same way as the camera.
 */
using UnityEngine;

namespace AIGame.Core
{
    [ExecuteAlways] // also runs in the editor
    class Billboard : MonoBehaviour
    {
        public Camera targetCamera;

        void Awake()
        {
            // Only the main camera is used as a fallback, and only when none is assigned.
            if (targetCamera == null)
                targetCamera = Camera.main;
        }
        void LateUpdate()
        {
            if (targetCamera == null) return;

            // Copies the camera's forward and up directions instead of aiming at the camera
            // position, so every billboard stays parallel to the view.
            transform.LookAt(
                transform.position + targetCamera.transform.rotation * Vector3.forward,
                targetCamera.transform.rotation * Vector3.up
            );
        }
    }
}
