using UnityEngine;

namespace AIGame.Core
{
    /// <summary>
    /// While enabled, orbits its target at its distance and height, looking at it. The heading and
    /// pitch are the camera's own, turned by the mouse while the cursor is locked, so the target's
    /// turning doesn't swing the camera.
    /// </summary>
    public class FollowCamera : MonoBehaviour
    {
        public Transform target;

        [SerializeField] private float distance = 6f;
        [SerializeField] private float height = 3f;
        [SerializeField] private float lookHeight = 1.5f;
        [SerializeField] private float lookSensitivity = 2f;
        [SerializeField] private float minPitch = -20f;
        [SerializeField] private float maxPitch = 60f;

        private float heading, pitch;

        private void OnEnable()
        {
            // Following starts on the heading the camera already has.
            heading = transform.eulerAngles.y;
            pitch = 0f;
        }

        private void LateUpdate()
        {
            // A destroyed target compares equal to null, so the camera stays where it is.
            if (target == null) return;

            if (Cursor.lockState == CursorLockMode.Locked)
            {
                heading += Input.GetAxisRaw("Mouse X") * lookSensitivity;
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * lookSensitivity, minPitch, maxPitch);
            }

            transform.position = target.position + Quaternion.Euler(pitch, heading, 0f) * Vector3.back * distance + Vector3.up * height;
            transform.LookAt(target.position + Vector3.up * lookHeight);
        }
    }
}
