/*
 * Drives a keyboard-and-mouse controlled agent, but only while the spectator follow camera is
 * enabled and targeting it. Each frame Update routes input to flying, swimming or ground movement;
 * ground and flight also feed charged ball throwing, which ThrowBall completes by spawning a ball
 * and solving a launch velocity. Trigger callbacks keep the water level, the nearby capturable
 * objects and the held power-up ID, and OnDeath later uses that capturable set. An armed ball
 * collision ragdolls the body and calls OnDeath, which reports to GameManager and drops the flag,
 * while Respawn restores animator and controller.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AIGame.Core
{
    /// <summary>
    /// Controls the player's movement, camera-relative rotation,
    /// animation parameters, jumping/gravity, dodging, and flying.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(Animator))]
    [RequireComponent(typeof(Detectable))]
    [RequireComponent(typeof(Ragdoll))]
    [RequireComponent(typeof(CapsuleCollider))]
    public class Player : Agent
    {
        [Header("Speeds")]
        [SerializeField] private float walkSpeed = 6f;
        /// <summary>
        /// Also the value read and written through GetSpeed and SetSpeed.
        /// </summary>
        [SerializeField] private float runSpeed = 12f;
        [SerializeField] private float speedDampTime = 0.1f;
        [SerializeField] private float swimSpeed = 4f;

        [Header("Rotation")]
        [SerializeField] private float rotationSmoothTime = 0.1f;

        [Header("Jump & Gravity")]
        [SerializeField] private float jumpHeight = 1.5f;
        [SerializeField] private float gravity = -9.81f;

        [Header("Dodge")]
        [SerializeField] private float dodgeDistance = 5f;
        [SerializeField] private float dodgeDuration = 0.3f;

        [Header("Flying")]
        [SerializeField] private float flySpeed = 8f;
        [SerializeField] private float flyTurbo = 16f;
        [SerializeField] private float doubleTapTime = 0.3f;

        [Header("Throwing")]
        [SerializeField] private GameObject ballPrefab;
        /// <summary>
        /// Held ball that is shown on wind-up and hidden again once ThrowBall runs.
        /// </summary>
        [SerializeField] GameObject ballObject;
        [SerializeField] private Transform throwPoint;
        [SerializeField] private float maxThrowForce = 50f;
        [SerializeField] private float chargeRate = 5f; // Charge speed per second
        bool isFlying = false;
        float lastSpacePressTime = -1f;
        float currentThrowForce = 0f;
        bool isCharging = false;

        /// <summary>
        /// Flattened forward and right of this transform give the movement basis, and its position
        /// and forward are the aim ray.
        /// </summary>
        Transform cameraTransform;
        /// <summary>
        /// Cleared when a dodge starts and set again only when NotifyStandup.JustStoodUp reports
        /// standing up.
        /// </summary>
        bool canMove = true;

        [Header("Component references")]
        [SerializeField] Ragdoll ragdoll;
        [SerializeField] CharacterController characterController;
        /// <summary>
        /// Start fills this from GetComponent and all movement goes through it, while OnDeath and
        /// Respawn toggle the serialized characterController.
        /// </summary>
        CharacterController controller;
        Animator animator;
        Vector3 velocity;

        float turnSmoothVelocity;
        bool isSwimming = false;
        float waterY;
        bool isDodging = false;
        float dodgeTimer;
        Vector3 dodgeDirection;

        /// <summary>
        /// A set, so repeated trigger entries for the same object are kept once; OnDeath notifies
        /// and empties it.
        /// </summary>
        HashSet<ICaptureable> captureables = new();

        [SerializeField] FlagCarrier flagCarrier;
        [SerializeField] GameObject cape;

        void Start()
        {
            MyDetectable.Type = DetectableType.Player;
            // Grab component references if not set manually
            if (controller == null)
                controller = GetComponent<CharacterController>();
            if (animator == null)
                animator = GetComponent<Animator>();
            if (flagCarrier == null)
                flagCarrier = GetComponent<FlagCarrier>();
            // Stays null when there is no main camera; ThrowBall returns early in that case.
            cameraTransform = Camera.main?.transform;
        }

        internal override void Update()
        {
            // Any Player the follow camera isn't locked onto skips the whole update, including
            // base.Update.
            if (!SpectatorManager.Instance.FollowCam.enabled
            || SpectatorManager.Instance.FollowCam.target != transform)
                return;
            base.Update();
            // Checked before the flight branch so a double-tap can also end flight.
            HandleFlyingToggle();

            // While flying, the ragdoll key, power-ups, dodging, swimming and gravity are all
            // skipped, but throwing still works.
            if (isFlying)
            {
                FlyUpdate();
                HandleThrowing();
                return;
            }

            // P knocks this player out on demand: ragdoll on, then OnDeath with a zero origin.
            if (Input.GetKeyDown(KeyCode.P) && IsAlive)
            {
                ragdoll.Enable();
                OnDeath(Vector3.zero);
            }
            // powerUpID of -1 means nothing is held; it is cleared only when TryConsumePowerup
            // succeeds.
            if (Input.GetKeyDown(KeyCode.E) && TryConsumePowerup(powerUpID))
                powerUpID = -1;

            // Input for ragdoll and powerups above is still handled before the game starts, and
            // for powerups while knocked out; movement below is not.
            if (!GameManager.Instance.GameStarted || !IsAlive) return;

            // Runs before the canMove check because starting a dodge clears canMove, so the dodge
            // slide keeps moving while normal input stays blocked until standing up.
            Dodge();
            if (NotifyStandup.JustStoodUp)
                canMove = true;
            if (!canMove) return;

            if (isSwimming)
            {
                SwimUpdate();
                return;
            }
            GroundUpdate();
            HandleThrowing();
        }

        void HandleFlyingToggle()
        {
            if (!Input.GetKeyDown(KeyCode.Space)) return;

            // lastSpacePressTime starts at -1, so the first press never toggles. With
            // doubleTapTime 0.3, presses at 1.0 s and 1.25 s toggle flight; since every press
            // updates the timestamp, a third press at 1.5 s toggles again.
            if (Time.time - lastSpacePressTime <= doubleTapTime)
            {
                isFlying = !isFlying;
                // Clears leftover fall speed so ground mode resumes from rest.
                velocity = Vector3.zero;
                cape.gameObject.SetActive(isFlying);
                // Animator layer 3 is fully weighted only while flying.
                animator.SetLayerWeight(3, isFlying ? 1 : 0);
            }
            lastSpacePressTime = Time.time;
        }

        void FlyUpdate()
        {
            float h = Input.GetAxisRaw("Horizontal");
            float v = Input.GetAxisRaw("Vertical");

            // Camera basis, flattened
            Vector3 camForward = cameraTransform.forward; camForward.y = 0; camForward.Normalize();
            Vector3 camRight = cameraTransform.right; camRight.y = 0; camRight.Normalize();
            Vector3 planarDir = (camForward * v + camRight * h).normalized;

            float verticalInput = 0f;
            if (Input.GetKey(KeyCode.Space)) verticalInput = 1f;
            else if (Input.GetKey(KeyCode.LeftControl)) verticalInput = -1f;

            // Default flight uses flyTurbo; holding Left Shift slows to flySpeed.
            float currentFlySpeed = Input.GetKey(KeyCode.LeftShift) ? flySpeed : flyTurbo;

            // Final velocity vector
            Vector3 moveVec = (planarDir + Vector3.up * verticalInput).normalized * currentFlySpeed;
            controller.Move(moveVec * Time.deltaTime);

            // Character rotation: face horizontal component of the move direction if any
            Vector3 faceDir = moveVec;
            faceDir.y = 0;
            // Skips pure vertical movement, where the flattened vector is near zero and can't give
            // a look rotation.
            if (faceDir.sqrMagnitude > 0.01f)
            {
                Quaternion targetRot = Quaternion.LookRotation(faceDir);
                // Turns a fraction of the remaining angle each frame, so the rate depends on frame
                // time.
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, 10f * Time.deltaTime);
            }

            // Animation
            animator.SetFloat("Speed", planarDir.magnitude > 0 ? 1f : 0f, speedDampTime, Time.deltaTime);
        }

        internal void OnTriggerEnter(Collider other)
        {
            // Snaps the player to the water object's Y and zeroes vertical speed; SwimUpdate later
            // jumps out relative to waterY.
            if (other.CompareTag("Water"))
            {
                isSwimming = true;
                waterY = other.transform.position.y;
                // Move agent to surface so it doesn't slam down
                var pos = transform.position;
                pos.y = waterY;
                transform.position = pos;
                velocity.y = 0f;
            }

            if (other.tag == "Capturable")
                captureables.Add(other.GetComponent<ICaptureable>());
            // Only takes a power-up while none is held, so a second pickup trigger is ignored.
            if (other.tag == "PowerUp" && powerUpID == -1)
                powerUpID = other.GetComponent<PowerUp>().PowerUpID;
        }

        internal void OnTriggerExit(Collider other)
        {
            if (other.CompareTag("Water"))
                isSwimming = false;

            if (other.tag == "Capturable")
                captureables.Remove(other.GetComponent<ICaptureable>());
            // Leaving the matching pickup trigger clears the held ID, so the ID lasts only while
            // inside that trigger.
            if (other.tag == "PowerUp" && powerUpID == other.GetComponent<PowerUp>().PowerUpID)
                powerUpID = -1;
        }

        void Dodge()
        {
            if (isDodging)
            {
                // With the defaults, 5 / 0.3 is about 16.7 units per second, covering roughly 5
                // units over the dodge; the last frame can overshoot slightly.
                float dodgeSpeed = dodgeDistance / dodgeDuration;
                Vector3 dodgeMove = dodgeDirection * dodgeSpeed * Time.deltaTime;
                controller.Move(dodgeMove);

                dodgeTimer -= Time.deltaTime;
                if (dodgeTimer <= 0f)
                    isDodging = false;
            }
        }

        void GroundUpdate()
        {
            bool isGrounded = controller.isGrounded;
            // Resetting to -2 instead of zero keeps the controller pressed into the ground so
            // isGrounded stays true and landings drop old fall speed.
            if (isGrounded && velocity.y < 0f)
                velocity.y = -2f; // small downward force to keep grounded

            // 1) Read input
            float h = Input.GetAxisRaw("Horizontal");
            float v = Input.GetAxisRaw("Vertical");
            // Axis values under 0.1 count as no input.
            if (Mathf.Abs(h) < 0.1f) h = 0f;
            if (Mathf.Abs(v) < 0.1f) v = 0f;

            bool hasInput = (h != 0f || v != 0f);
            bool runPressed = Input.GetKey(KeyCode.LeftShift);
            float moveSpeed = runPressed ? runSpeed : walkSpeed;

            // Camera basis
            Vector3 camForward = cameraTransform.forward; camForward.y = 0; camForward.Normalize();
            Vector3 camRight = cameraTransform.right; camRight.y = 0; camRight.Normalize();

            // default animator params
            float targetAnimSpeed = 0f;
            float targetAnimDir = 0f;

            // 2) If there's input & we're allowed to move
            if (hasInput && !isDodging)
            {
                // planar direction
                Vector3 planarDir = (camForward * v + camRight * h).normalized;
                controller.Move(planarDir * moveSpeed * Time.deltaTime);

                // Determine input states
                bool pressW = (v > 0.1f);
                bool pressS = (v < -0.1f);
                // Counts A as well as D, since it tests the absolute value.
                bool pressD = (Mathf.Abs(h) > 0.1f);

                bool pressSD = (pressS && pressD);
                bool pressSOnly = (pressS && !pressD);
                // Uses the dead-zoned v, so a small vertical reading still counts as a pure
                // strafe.
                bool pressDOnly = (pressD && v == 0f);

                // A) W => face planarDir
                if (pressW)
                {
                    Quaternion tgt = Quaternion.LookRotation(new Vector3(planarDir.x, 0f, planarDir.z));
                    transform.rotation = Quaternion.Slerp(transform.rotation, tgt, 10f * Time.deltaTime);
                }
                // B) S & D => face opposite planarDir
                else if (pressSD)
                {
                    // Backing diagonally keeps the character facing away from its motion: v=-1,
                    // h=1 moves back-right while turning toward forward-left.
                    Vector3 oppositeDir = -new Vector3(planarDir.x, 0f, planarDir.z);
                    Quaternion tgt = Quaternion.LookRotation(oppositeDir);
                    transform.rotation = Quaternion.Slerp(transform.rotation, tgt, 10f * Time.deltaTime);
                }
                // C) S only or D only => face camera forward
                else if (pressSOnly || pressDOnly)
                {
                    // Ignores camera pitch by setting y to 0
                    Quaternion tgt = Quaternion.LookRotation(camForward);
                    transform.rotation = Quaternion.Slerp(transform.rotation, tgt, 10f * Time.deltaTime);
                }

                // Animator
                float speedMultiplier = runPressed ? 2f : 1f;
                if (v != 0f)
                {
                    targetAnimSpeed = speedMultiplier;
                    targetAnimDir = 0f;
                }
                else if (h != 0f)
                {
                    targetAnimSpeed = 0f;
                    targetAnimDir = Mathf.Sign(h) * speedMultiplier;
                }
            }
            else
            {
                targetAnimSpeed = 0f;
                targetAnimDir = 0f;
            }

            // Animator updates
            animator.SetFloat("Speed", targetAnimSpeed, speedDampTime, Time.deltaTime);
            animator.SetFloat("Direction", targetAnimDir);

            // 4) Jump & Gravity
            if (Input.GetButtonDown("Jump") && isGrounded)
            {
                // From v = sqrt(2gh): sqrt(1.5 × 2 × 9.81) ≈ 5.42 upward, which peaks at
                // jumpHeight.
                velocity.y = Mathf.Sqrt(jumpHeight * -2f * gravity);
                animator.SetTrigger("TakeOff");
            }
            // Dodges along the current facing, not the input direction, and blocks movement
            // through canMove until standing up.
            if (Input.GetKeyDown(KeyCode.LeftControl) && !isDodging && isGrounded)
            {
                isDodging = true;
                canMove = false;
                dodgeTimer = dodgeDuration;
                animator.SetTrigger("Dodge");
                dodgeDirection = transform.forward; // direction we want to dodge
            }
            if (!isFlying)
            {
                // Gravity accumulates into velocity.y, and this second Move applies the vertical
                // part after the planar one.
                velocity.y += gravity * Time.deltaTime;
                controller.Move(velocity * Time.deltaTime);
            }
            // Reads isGrounded after this frame's moves, so it reflects the new position.
            animator.SetBool("IsFalling", !controller.isGrounded && velocity.y < 0);
        }

        void SwimUpdate()
        {
            // Raises the player 0.1 above the water and clears swimming, so next frame
            // GroundUpdate applies the jump velocity and gravity.
            if (Input.GetButtonDown("Jump"))
            {
                // Step onto surface & hop out
                var pos = transform.position;
                pos.y = waterY + 0.1f;
                transform.position = pos;

                isSwimming = false;
                velocity.y = Mathf.Sqrt(jumpHeight * -2f * gravity);
                animator.SetTrigger("TakeOff");
                return;
            }

            float h = Input.GetAxisRaw("Horizontal");
            float v = Input.GetAxisRaw("Vertical");

            Vector3 camForward = cameraTransform.forward; camForward.y = 0; camForward.Normalize();
            Vector3 camRight = cameraTransform.right; camRight.y = 0; camRight.Normalize();

            Vector3 swimDir = (camForward * v + camRight * h).normalized;

            // Rotate toward swim dir
            if (swimDir.sqrMagnitude > 0.01f)
            {
                // Atan2(x, z) is the yaw from +Z in degrees, for example (1,0,0) gives 90;
                // SmoothDampAngle handles wrap-around at 360.
                float targetAngle = Mathf.Atan2(swimDir.x, swimDir.z) * Mathf.Rad2Deg;
                float desiredY = Mathf.SmoothDampAngle(
                    transform.eulerAngles.y, targetAngle, ref turnSmoothVelocity, rotationSmoothTime
                );
                transform.rotation = Quaternion.Euler(0, desiredY, 0);
            }

            // Only horizontal movement is applied, so height stays at the water surface while
            // swimming.
            controller.Move(swimDir * swimSpeed * Time.deltaTime);
        }

        void HandleThrowing()
        {
            // Before the game starts or while a menu is open, clicks neither start nor end a
            // charge.
            if (!GameManager.Instance.GameStarted || GameManager.Instance.MenuOpen)
                return;
            if (Input.GetMouseButtonDown(0))
            {
                isCharging = true;
                currentThrowForce = 0f;
                animator.SetTrigger("WindUp");
                ballObject.SetActive(true);
                UIManager.Instance.powerBar.SetActive(true);
            }

            // Increment charge while button is held
            if (Input.GetMouseButton(0) && isCharging)
            {
                // With chargeRate 5 and maxThrowForce 50, a full charge takes 10 seconds; the bar
                // shows force divided by maximum.
                currentThrowForce += chargeRate * Time.deltaTime;
                currentThrowForce = Mathf.Clamp(currentThrowForce, 0f, maxThrowForce);
                UIManager.Instance.powerFill.fillAmount = Mathf.Clamp01(currentThrowForce / maxThrowForce);
            }

            // Release => actually throw
            if (Input.GetMouseButtonUp(0) && isCharging)
            {
                // Release only starts the throw animation; ThrowBall later uses whatever
                // currentThrowForce holds at that moment.
                isCharging = false;
                animator.SetTrigger("Throw");
            }
        }

        [Header("Aim settings")]
        [SerializeField] LayerMask aimMask;
        [SerializeField] float aimAssistRadius = 0.2f;
        [SerializeField] float maxAimDistance = 60f;
        [SerializeField] float spinTorque = 0;
        [SerializeField] float selfClearOffset = 0.2f;
        int powerUpID = -1;

        Vector3 GetAimPoint()
        {
            Vector3 origin = cameraTransform.position;
            Vector3 dir = cameraTransform.forward;

            // Triggers are ignored, and the radius lets near misses still snap onto a surface.
            if (Physics.SphereCast(origin, aimAssistRadius, dir, out var hit,
                                   maxAimDistance, aimMask, QueryTriggerInteraction.Ignore))
                return hit.point;

            return origin + dir * maxAimDistance; // nothing in the way
        }

        [SerializeField] float ignoreCarrierSecs = 0.15f;

        System.Collections.IEnumerator TempIgnoreSelfCollisions(Collider proj)
        {
            // Includes inactive children so ragdoll colliders are covered too.
            var myCols = GetComponentsInChildren<Collider>(includeInactive: true);
            foreach (var c in myCols)
                Physics.IgnoreCollision(proj, c, true);

            yield return new WaitForSeconds(ignoreCarrierSecs);

            foreach (var c in myCols)
                if (proj) Physics.IgnoreCollision(proj, c, false);
        }

        // Called via an animation event or directly
        public void ThrowBall()
        {
            UIManager.Instance.powerBar.SetActive(false);
            // The power bar is hidden before these checks, so it also disappears when the throw is
            // aborted.
            if (!ballPrefab || !throwPoint || !cameraTransform) return;

            Vector3 target = GetAimPoint();
            // Pushing the spawn point forward along the camera keeps the ball clear of the
            // thrower's own colliders.
            Vector3 spawnPos = throwPoint.position
                                + cameraTransform.forward * selfClearOffset;
            GameObject proj = Instantiate(ballPrefab, spawnPos, Quaternion.identity);
            var ball = proj.GetComponent<Ball>();
            // Stores the thrower; a player hit by this ball passes its Parent position to OnDeath.
            if (ball) ball.Parent = MyDetectable;

            if (proj.TryGetComponent<Rigidbody>(out var rb))
            {
                rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
                // try the aim-assist vector first
                if (CalculateLaunchData(spawnPos, target, currentThrowForce, out var v))
                {
                    rb.linearVelocity = v;
                    if (spinTorque > 0) rb.AddTorque(cameraTransform.right * spinTorque, ForceMode.VelocityChange);

                    var col = proj.GetComponent<Collider>();
                    if (col) StartCoroutine(TempIgnoreSelfCollisions(col));
                }
                else
                {
                    // fall back to camera forward if the launch impossible
                    Vector3 fallbackTarget = cameraTransform.position
                                            + cameraTransform.forward * maxAimDistance;

                    if (CalculateLaunchData(spawnPos, fallbackTarget,
                                            currentThrowForce, out var v2))
                        rb.linearVelocity = v2;
                    else
                        Debug.LogWarning("Target is out of range for current force.");
                }
            }
            if (ballObject)
                ballObject.SetActive(false);
            // Resets so the next wind-up starts from zero.
            currentThrowForce = 0f; // reset charge
        }

        /// <summary>
        /// Solves tanθ = (v² − sqrt(v⁴ − g(gx² + 2yv²))) / (gx), taking the lower, flatter arc.
        /// Example: v=10, x=5, y=0, g=9.81 gives root ≈ 7594, θ ≈ 14.7°, and range
        /// 100·sin(29.4°)/9.81 ≈ 5.
        /// </summary>
        bool CalculateLaunchData(Vector3 start, Vector3 end, float launchSpeed,
                         out Vector3 launchVelocity)
        {
            launchVelocity = Vector3.zero;
            Vector3 delta = end - start;
            Vector3 deltaXZ = new(delta.x, 0f, delta.z);

            float yOffset = delta.y;          // up is +, down is -
            float xZ = deltaXZ.magnitude;    // horizontal distance
            // Uses the physics engine's gravity, not this player's gravity field, because the ball
            // is a rigidbody.
            float g = Mathf.Abs(Physics.gravity.y);

            float v2 = launchSpeed * launchSpeed;
            float root = v2 * v2 - g * (g * xZ * xZ + 2f * yOffset * v2);

            // A negative discriminant means no angle reaches the target at this speed.
            if (root < 0f)
                return false; // speed too low to reach

            float sqrtRoot = Mathf.Sqrt(root);
            float angle = Mathf.Atan((v2 - sqrtRoot) / (g * xZ)); // *choose* lower angle

            Vector3 dirXZ = deltaXZ.normalized;

            launchVelocity =
                dirXZ * launchSpeed * Mathf.Cos(angle) +
                Vector3.up * launchSpeed * Mathf.Sin(angle);

            return true;
        }

        public void OnCollisionEnter(Collision collision)
        {
            // With the immortal toggle on, ball hits are ignored entirely.
            if (UIManager.Instance.ImmortalToggle.isOn)
                return;
            if (collision.gameObject.tag == "Ball"
            && collision.gameObject.TryGetComponent<Ball>(out var ball)
            && ball.Armed)
            {
                ContactPoint contact = collision.contacts[0];
                Vector3 hitPoint = contact.point;
                Vector3 hitDirection = (transform.position - collision.transform.position).normalized;
                // Knockback scales with ball speed times 16, clamped to 20–100: speed 3 gives 48,
                // speed 10 gives 100, and a hit with no rigidbody gives 20.
                float hitForce = collision.rigidbody != null
                    ? Mathf.Clamp(collision.rigidbody.linearVelocity.magnitude * 16, 20f, 100f)
                    : 20f;
                ApplyHit(hitPoint, hitDirection, hitForce);
                OnDeath(ball.Parent.transform.position);
            }
        }

        /// <summary>
        /// ApplyHit enables the ragdoll first so the impulse lands on live ragdoll bodies. If no
        /// body matches the name filter, no force is added.
        /// </summary>
        public void ApplyHit(Vector3 hitPoint, Vector3 hitDirection, float forceAmount)
        {
            // Enable ragdoll mode
            ragdoll.Enable();

            // Pick a more central rigidbody (e.g., Pelvis or Spine) if the impact is near an extremity
            Rigidbody closestBody = FindClosestMajorRigidbody(hitPoint);
            if (closestBody != null)
            {
                // Slightly shift the hit point towards the rigidbody's center from the contact
                Vector3 modifiedHitPoint = Vector3.Lerp(closestBody.worldCenterOfMass, hitPoint, 0.6f);

                closestBody.AddForceAtPosition(
                    hitDirection.normalized * forceAmount,
                    modifiedHitPoint,
                    ForceMode.Impulse
                );
            }
        }
        /// <summary>
        /// Disables animation and the controller, reports a knockout against this player's own team
        /// and requests a respawn. Capturables are notified, then cleared so they are re-added on
        /// later trigger entries, and any carried flag is dropped.
        /// </summary>
        public void OnDeath(Vector3 origin)
        {
            animator.enabled = false;
            characterController.enabled = false;
            IsAlive = false;
            GameManager.Instance.RegisterKnockout(MyDetectable.TeamID);
            GameManager.Instance.RespawnAgent(this);
            foreach(var captureable in captureables)
            {
                captureable.NotifyAgentDeath(MyDetectable);
            }
            captureables.Clear();
            flagCarrier.DropFlag(false, 0.3f, 0.25f);
        }

        /// <summary>
        /// Restores only a dead player: animator on, ragdoll off, controller on. canMove is left
        /// unchanged.
        /// </summary>
        internal override void Respawn(Vector3 spawnPosition)
        {
            if (!IsAlive)
            {
                IsAlive = true;
                animator.enabled = true;
                ragdoll.Disable();
                characterController.enabled = true;
            }
        }

        /// <summary>
        /// Helper function to find a more central rigidbody if we hit an extremity (hands, feet, etc.).
        /// </summary>
        Rigidbody FindClosestMajorRigidbody(Vector3 point)
        {
            // Find all child rigidbodies
            string[] allowedParts = { "Pelvis", "Spine", "Head" };
            // Name matching is a case-insensitive substring test, so a name such as "Spine1"
            // qualifies; the nearest centre of mass wins.
            Rigidbody[] allBodies = GetComponentsInChildren<Rigidbody>();
            Rigidbody closest = null;
            float minDist = float.MaxValue;

            foreach (var rb in allBodies)
            {
                // Skip if it's not 'major'
                string lower = rb.gameObject.name.ToLower();
                if (!allowedParts.Any(part => lower.Contains(part.ToLower())))
                    continue;

                float dist = Vector3.Distance(rb.worldCenterOfMass, point);
                if (dist < minDist)
                {
                    minDist = dist;
                    closest = rb;
                }
            }
            return closest;
        }

        /// <summary>
        /// Only runSpeed changes; walk, swim and flight speeds stay as they are.
        /// </summary>
        internal override void SetSpeed(float speed)
            => runSpeed = speed;
        internal override float GetSpeed()
            => runSpeed;
    }
}
