/*
 * Keeps a stun effect above a target each frame at an offset that turns with the target. It spins
 * the pivot around its local up axis and adds a sine bob on top of that position.
 */
using UnityEngine;

namespace AIGame.Core
{
    public class StunStars : MonoBehaviour
    {
        [Header("Placement")]
        public Transform followTarget; // Agent Head

        public Vector3 localOffset = new Vector3(0f, 0.2f, 0f);

        [Header("Motion")]
        public Transform pivot;
        public float spinSpeed = 180f;
        public float bobAmplitude = 0.03f;
        public float bobFrequency = 3f;

        private float _t;
        private Vector3 _baseLocalPos;

        void Awake()
        {
            if (!pivot) pivot = transform;
            // The offset is copied once in Awake, so changing localOffset later has no effect.
            _baseLocalPos = localOffset; // store local offset for head
        }

        void Update()
        {
            _t += Time.deltaTime;

            // Follow the agent
            if (followTarget)
            {
                // Rotating the offset by the target's rotation keeps the stars above the head even
                // when it tilts.
                transform.position = followTarget.position + followTarget.rotation * _baseLocalPos;
            }

            // Spin about local up
            pivot.Rotate(0f, spinSpeed * Time.deltaTime, 0f, Space.Self);

            // Up/down bob
            float bob = Mathf.Sin(_t * Mathf.PI * 2f * bobFrequency) * bobAmplitude;
            // Example: with a bobFrequency of 3 and a bobAmplitude of 0.03, the stars move 0.03 up
            // and down three times per second.
            transform.position += Vector3.up * bob;
        }
    }
}
