using UnityEngine;

namespace AIGame.Core
{
    /// <summary>
    /// While enabled, keeps the camera behind and above its target and looking at it.
    /// </summary>
    public class FollowCamera : MonoBehaviour
    {
        public Transform target;

        [SerializeField] private float distance = 6f;
        [SerializeField] private float height = 3f;
        [SerializeField] private float lookHeight = 1.5f;

        private void LateUpdate()
        {
            // A destroyed target compares equal to null, so the camera stays where it is.
            if (target == null) return;

            transform.position = target.position - target.forward * distance + Vector3.up * height;
            transform.LookAt(target.position + Vector3.up * lookHeight);
        }
    }
}
