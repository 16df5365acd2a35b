/*
 * Lets an agent hold a flag at a mount point and either score it or drop it. On pickup the flag is
 * parented to flagPoint. On capture the flag is reset and reported, and the control point gets a
 * 10% bonus for the carrier's team. On a drop the flag is released from the Flag side, unparented,
 * set on the ground, handed back to physics, and kept from colliding with the carrier for a short
 * time. Pickup, Drop and Capture events are wrapped so that a failing handler is only logged.
 */
using AIGame;
using AIGame.Core;
using System;
using System.Collections;
using UnityEngine;

namespace AIGame.Core
{
    public class FlagCarrier : MonoBehaviour
    {
        public Detectable MyDetectable { get; private set; }

        public Agent MyAgent { get; set; }

        /// <summary>
        /// Cleared on capture or drop before the events fire, so handlers see HasFlag as false.
        /// </summary>
        public bool HasFlag => carriedFlag != null;

        /// <summary>
        /// Mount point assigned in the Inspector; the carried flag sits at its origin.
        /// </summary>
        [SerializeField] private Transform flagPoint;
        private Flag carriedFlag;

        public event Action Pickup;
        private void OnPickup()
        {
            try { Pickup?.Invoke(); }
            catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in Pickup event: {e.Message}"); }
        }

        public event Action Drop;
        private void OnDrop()
        {
            try { Drop?.Invoke(); }
            catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in Drop event: {e.Message}"); }
        }

        public event Action Capture;
        private void OnCapture()
        {
            try { Capture?.Invoke(); }
            catch (Exception e) { Debug.LogWarning($"[{gameObject.name}] Exception in Capture event: {e.Message}"); }
        }

        private void Awake()
        {
            MyDetectable = GetComponent<Detectable>();
            MyAgent = GetComponent<Agent>();
        }

        internal void PickUpFlag(Flag flag)
        {
            carriedFlag = flag;
            // Passing false keeps the local transform, which is then overwritten so the flag sits
            // exactly on the mount point.
            carriedFlag.transform.SetParent(flagPoint, false);
            carriedFlag.transform.localPosition = Vector3.zero;
            carriedFlag.transform.localRotation = Quaternion.Euler(0, -90, 0);

            OnPickup();
        }

        internal void FlagCaptured()
        {
            if (carriedFlag != null)
            {
                carriedFlag.Captured();
                carriedFlag = null;
                // 10 is a percentage: with a ControlTime of 120, 12 units are added to this
                // carrier's team.
                ControlPoint.Instance.AddBonusProgress(MyDetectable.TeamID, 10f);
                // Drop fires before Capture, so listeners see the flag leave the carrier before
                // the score.
                OnDrop();
                OnCapture();
            }
        }

        internal void DropFlag(bool keepStill = true, float gentleToss = 0f, float ignoreCarrierSecs = 0.25f)
        {
            // Skips a second call and a flag that the Flag side no longer marks as picked up.
            if (carriedFlag == null || !carriedFlag.PickedUp) return;

            var droppedFlag = carriedFlag;
            // Cleared before Drop and the event, so HasFlag is already false inside handlers.
            carriedFlag = null;

            droppedFlag.Drop();
            OnDrop();

            // a) unparent so it never moves with the carrier
            droppedFlag.transform.SetParent(null, worldPositionStays: true);

            // b) put it on the ground
            Vector3 groundTarget =
                transform.position + Vector3.up * 0.20f + transform.forward * 0.60f;

            // The ray starts 1 m above the target and reaches 2 m below it. If nothing is hit, the
            // unadjusted point 0.2 m up and 0.6 m ahead is kept.
            if (Physics.Raycast(groundTarget + Vector3.up, Vector3.down,
                                out RaycastHit hit, 3f))
            {
                groundTarget = hit.point + Vector3.up * 0.05f;   // lift 5 cm
            }
            droppedFlag.transform.position = groundTarget;
            droppedFlag.transform.rotation = Quaternion.identity;

            // c) optional mini-toss ─ relative so it never vanishes
            var rb = droppedFlag.MyRigidbody;
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;

                if (!keepStill && gentleToss > 0f)
                {
                    // Example: a gentleToss of 2 gives 2 m/s along the flat forward direction and
                    // 0.4 m/s upward.
                    Vector3 toss = (Vector3.ProjectOnPlane(transform.forward, Vector3.up)
                                    .normalized) * gentleToss + Vector3.up * (gentleToss * 0.2f);
                    rb.AddForce(toss, ForceMode.VelocityChange);   // one tiny impulse, ignores mass
                }

                // d) let it leave the carrier without friction before re-enabling collision
                StartCoroutine(TemporarilyIgnoreCarrier(droppedFlag, ignoreCarrierSecs));
            }
        }

        /// <summary>
        /// Both collider lists include inactive children, and the Unity null checks skip colliders
        /// destroyed before or during the wait.
        /// </summary>
        private IEnumerator TemporarilyIgnoreCarrier(Flag flag, float seconds)
        {
            // collect every collider on the flag and on the carrier
            Collider[] flagCols = flag.GetComponentsInChildren<Collider>(true);
            Collider[] carrierCols = GetComponentsInChildren<Collider>(true);

            // tell the physics engine not to check those pairs
            foreach (var fCol in flagCols)
                foreach (var cCol in carrierCols)
                    if (fCol && cCol)
                        Physics.IgnoreCollision(fCol, cCol, true);

            // Collisions resume after the wait; the default is 0.25 s.
            yield return new WaitForSeconds(seconds);

            // restore normal collisions so it can later be re-pushed / re-picked
            foreach (var fCol in flagCols)
                foreach (var cCol in carrierCols)
                    if (fCol && cCol)
                        Physics.IgnoreCollision(fCol, cCol, false);
        }

    }
}
