using UnityEngine;

namespace AIGame.Core
{
    /// <summary>
    /// The spectator's free camera: while enabled and the cursor is locked, the mouse turns it; it
    /// flies along its own facing with the movement keys, faster with Shift.
    /// </summary>
    public class FreeFlyCamera : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 10f;
        [SerializeField] private float fastMultiplier = 3f;
        [SerializeField] private float lookSensitivity = 2f;
        [SerializeField] private float maxPitch = 85f;

        private void Update()
        {
            // The menus free the cursor, and then the mouse is theirs.
            if (Cursor.lockState == CursorLockMode.Locked)
            {
                Vector3 angles = transform.eulerAngles;
                // Pitch stays short of straight up and down, where the heading would be lost.
                float pitch = Mathf.Clamp((angles.x > 180f ? angles.x - 360f : angles.x)
                    - Input.GetAxisRaw("Mouse Y") * lookSensitivity, -maxPitch, maxPitch);
                transform.rotation = Quaternion.Euler(pitch, angles.y + Input.GetAxisRaw("Mouse X") * lookSensitivity, 0f);
            }

            float h = Input.GetAxisRaw("Horizontal");
            float v = Input.GetAxisRaw("Vertical");
            float speed = Input.GetKey(KeyCode.LeftShift) ? moveSpeed * fastMultiplier : moveSpeed;

            // Forward follows the camera's pitch, so looking down and pressing W flies down.
            Vector3 move = transform.forward * v + transform.right * h;
            transform.position += move.normalized * speed * Time.deltaTime;
        }
    }
}
