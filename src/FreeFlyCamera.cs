using UnityEngine;

namespace AIGame.Core
{
    /// <summary>
    /// The spectator's free camera: while enabled it flies along its own facing with the movement
    /// keys, faster with Shift.
    /// </summary>
    public class FreeFlyCamera : MonoBehaviour
    {
        [SerializeField] private float moveSpeed = 10f;
        [SerializeField] private float fastMultiplier = 3f;

        private void Update()
        {
            float h = Input.GetAxisRaw("Horizontal");
            float v = Input.GetAxisRaw("Vertical");
            float speed = Input.GetKey(KeyCode.LeftShift) ? moveSpeed * fastMultiplier : moveSpeed;

            // Forward follows the camera's pitch, so looking down and pressing W flies down.
            Vector3 move = transform.forward * v + transform.right * h;
            transform.position += move.normalized * speed * Time.deltaTime;
        }
    }
}
