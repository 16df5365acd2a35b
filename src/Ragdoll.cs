/*
 * Switches a character between normal animation and physics ragdoll. Awake gathers every child
 * rigidbody and collider, makes the bodies kinematic, turns off the extra colliders and tunes each
 * character joint. Enable hands the limbs to physics and shows the stars and eyelids objects.
 * Disable reverses all of that.
 */
using UnityEngine;

namespace AIGame.Core
{
    class Ragdoll : MonoBehaviour
    {
        private Rigidbody[] rigidbodies;
        private Collider[] colliders;

        [SerializeField]
        private Collider mainColldier;

        [SerializeField]
        private GameObject stars;

        [SerializeField]
        private GameObject eyelids;
        
        void Awake()
        {
            // These arrays are gathered once, so parts added later are not switched by Enable or
            // Disable.
            colliders = GetComponentsInChildren<Collider>();
            rigidbodies = GetComponentsInChildren<Rigidbody>();
            
            foreach (Rigidbody rb in rigidbodies)
            {
                rb.isKinematic = true;
            }

            foreach (Collider col in colliders)
            {
                // CharacterController counts as a Collider, so it is skipped here; Enable and
                // Disable still switch it along with the rest.
                if (col is CharacterController) continue;
                col.enabled = false;
            }

            // Clamp character joint limits
            foreach (CharacterJoint joint in GetComponentsInChildren<CharacterJoint>())
            {
                // Softer spring, increased damping
                SoftJointLimitSpring swingSpring = joint.swingLimitSpring;
                // Same spring and damper for swing and twist, so the limbs settle instead of
                // oscillating.
                swingSpring.spring = 40f;   // reduce bounce
                swingSpring.damper = 3f;    // add damping
                joint.swingLimitSpring = swingSpring;

                SoftJointLimitSpring twistSpring = joint.twistLimitSpring;
                twistSpring.spring = 40f;
                twistSpring.damper = 3f;
                joint.twistLimitSpring = twistSpring;

                // Tighten angular limits 
                SoftJointLimit swing1 = joint.swing1Limit;
                // Min only lowers limits above 60 degrees, so a joint already limited to 30 keeps
                // 30.
                swing1.limit = Mathf.Min(swing1.limit, 60f);
                joint.swing1Limit = swing1;

                SoftJointLimit swing2 = joint.swing2Limit;
                swing2.limit = Mathf.Min(swing2.limit, 60f);
                joint.swing2Limit = swing2;

                SoftJointLimit lowTwist = joint.lowTwistLimit;
                // Max narrows negative limits: a low twist of -70 becomes -40, while -20 stays
                // -20.
                lowTwist.limit = Mathf.Max(lowTwist.limit, -40f);
                joint.lowTwistLimit = lowTwist;

                SoftJointLimit highTwist = joint.highTwistLimit;
                highTwist.limit = Mathf.Min(highTwist.limit, 40f);
                joint.highTwistLimit = highTwist;

                // Projection to stop strange swinging
                joint.enableProjection = true;
                // Projection snaps a joint back if it drifts more than 0.2 units or 10 degrees.
                joint.projectionDistance = 0.2f;
                joint.projectionAngle = 10f;
            }

            // Turned back on after the loop because GetComponentsInChildren also finds colliders
            // on this object, so the loop may have just disabled it.
            mainColldier.enabled = true;
        }

        public void Enable()
        {
            foreach (Rigidbody rb in rigidbodies)
                rb.isKinematic = false;

            foreach (var col in colliders)
                col.enabled = true;

            // Disabled after the loop has enabled every collider, so the limb colliders take over
            // the body while it is ragdolled.
            mainColldier.enabled = false;

            if (stars != null)
                stars.SetActive(true);

            if (eyelids != null)
                eyelids.SetActive(true);
        }

        public void Disable()
        {
            foreach (Rigidbody rb in rigidbodies)
                rb.isKinematic = true;

            foreach (var col in colliders)
                col.enabled = false;

            mainColldier.enabled = true;

            if (stars != null)
                stars.SetActive(false);

            if (eyelids != null)
                eyelids.SetActive(false);
        }
    }   
}
