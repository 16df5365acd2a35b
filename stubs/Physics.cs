// Stand-in for Unity: plain physics. Every collider is its world axis-aligned box, rotation ignored;
// bodies move by velocity and gravity, triggers and contacts send their messages, rays find the
// nearest solid box. Written from what the game's code calls. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public abstract class Collider : Component
    {
        static int nextId;
        internal readonly int id = ++nextId;
        [SerializeField] internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger;

        internal abstract Bounds LocalBox();
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox();
                Vector3 s = transform.lossyScale;
                Vector3 size = Vector3.Scale(local.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(local.center), size);
            }
        }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal bool Active => m_Enabled && !destroyed && go.IsLive && go.activeInHierarchy;
        internal override void OnRegister() => Physics.colliders.Add(this);
        internal override void OnUnregister() => Physics.colliders.Remove(this);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public float stepOffset = 0.3f;
        public bool isGrounded { get; private set; }
        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));

        // Moves the body, then rests it on the highest solid box below that it can step onto.
        public void Move(Vector3 motion)
        {
            float oldBottom = bounds.min.y;
            transform.position += motion;
            Bounds b = bounds;
            float? ground = null;
            foreach (var c in Physics.colliders)
            {
                if (c == this || !c.Active || c.isTrigger || c.transform.root == transform.root || Physics.Ignored(this, c)) continue;
                Bounds o = c.bounds;
                if (b.min.x >= o.max.x || b.max.x <= o.min.x || b.min.z >= o.max.z || b.max.z <= o.min.z) continue;
                float top = o.max.y;
                if (oldBottom >= top - stepOffset && b.min.y <= top + 0.01f && motion.y <= 0f && (ground == null || top > ground))
                    ground = top;
            }
            isGrounded = ground.HasValue;
            if (ground.HasValue) transform.position += Vector3.up * (ground.Value - b.min.y);
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public Vector3 linearVelocity;
        /// <summary>
        /// angularVelocity is stored but never turns the transform in this stub, whereas Unity
        /// integrates it each physics step.
        /// </summary>
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * Time.deltaTime / mass; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.deltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }
        // The turning part of a force is left out.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        /// <summary>
        /// The torque is added straight to angularVelocity whatever the mode. Unity's
        /// ForceMode.Force divides it by the inertia and scales it by the time step.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angularVelocity += torque;
        public void WakeUp() { }
        internal override void OnRegister() => Physics.bodies.Add(this);
        internal override void OnUnregister() => Physics.bodies.Remove(this);
    }

    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }

    /// <summary>
    /// The limits and springs are only stored and constrain nothing here, unlike Unity's
    /// CharacterJoint.
    /// </summary>
    public class CharacterJoint : Component
    {
        public SoftJointLimitSpring swingLimitSpring, twistLimitSpring;
        public SoftJointLimit swing1Limit, swing2Limit, lowTwistLimit, highTwistLimit;
        public bool enableProjection;
        public float projectionDistance, projectionAngle;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Vector2 textureCoord;
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        public Vector3 point;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Rigidbody rigidbody { get; internal set; }
        public Transform transform => rigidbody != null ? rigidbody.transform : collider.transform;
        public ContactPoint[] contacts { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        public const int DefaultRaycastLayers = ~(1 << 2);
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static HashSet<(Collider, Collider)> triggers = new HashSet<(Collider, Collider)>();
        static Dictionary<(GameObject, GameObject), (Collider, Collider)> contacts = new Dictionary<(GameObject, GameObject), (Collider, Collider)>();

        static (int, int) Key(Collider a, Collider b) => a.id < b.id ? (a.id, b.id) : (b.id, a.id);
        internal static bool Ignored(Collider a, Collider b) => ignored.Contains(Key(a, b));
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b));
        }

        internal static void Reset()
        {
            ignored.Clear();
            triggers.Clear();
            contacts.Clear();
        }

        /// <summary>
        /// The query mode q is ignored and triggers are always skipped. In Unity, UseGlobal follows
        /// Physics.queriesHitTriggers, which is true by default, so Unity rays hit triggers unless
        /// told not to.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, out hit, maxDistance, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(ray.origin, ray.direction, 0f, out hit, maxDistance, layerMask);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, out hit, maxDistance, layerMask);

        // The nearest enabled solid box in the mask along the ray; a box that holds the origin is skipped.
        static bool Cast(Vector3 origin, Vector3 direction, float radius, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 1e-12f) return false;
            float best = maxDistance;
            bool found = false;
            foreach (var c in colliders)
            {
                if (!c.Active || c.isTrigger || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                if (b.Contains(origin)) continue;
                if (Slab(b, origin, dir, best, out float t, out Vector3 n) && (!found || t < best))
                {
                    found = true;
                    best = t;
                    hit = new RaycastHit { point = origin + dir * t, distance = t, collider = c };
                    // textureCoord is the hit point's place across the box in x and z, not a
                    // coordinate read from the mesh's UVs as in Unity.
                    if (c is MeshCollider)
                    {
                        Bounds mb = c.bounds;
                        hit.textureCoord = new Vector2(
                            mb.size.x > 0 ? (hit.point.x - mb.min.x) / mb.size.x : 0f,
                            mb.size.z > 0 ? (hit.point.z - mb.min.z) / mb.size.z : 0f);
                    }
                }
            }
            return found;
        }

        static bool Inside(Bounds b, Vector3 p) =>
            p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y && p.z > b.min.z && p.z < b.max.z;

        // Where a ray from o along d first enters the box, within maxT. A ray that starts on a face
        // hits it at once only when it heads into the box.
        static bool Slab(Bounds b, Vector3 o, Vector3 d, float maxT, out float tEnter, out Vector3 normal)
        {
            tEnter = float.NegativeInfinity; normal = Vector3.zero;
            float tExit = maxT;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter) { tEnter = t1; normal = Vector3.zero; normal[i] = sign; }
                if (t2 < tExit) tExit = t2;
            }
            if (tEnter > tExit || tExit < 0f) return false;
            if (tEnter < 0f)
            {
                if (Vector3.Dot(d, normal) >= 0f) return false;
                tEnter = 0f;
            }
            return true;
        }

        /// <summary>
        /// A collider under a NavMeshAgent counts as moving here, so it raises trigger messages
        /// against static triggers. In Unity, a trigger message needs a Rigidbody or
        /// CharacterController on one side.
        /// </summary>
        static bool Dynamic(Collider c, Rigidbody rb) =>
            rb != null || c.GetComponentInParent<CharacterController>() != null ||
            c.GetComponentInParent<AI.NavMeshAgent>() != null;

        internal static void Step(float dt)
        {
            foreach (var rb in bodies.ToArray())
                if (!rb.isKinematic && !rb.destroyed && rb.gameObject.IsLive && rb.gameObject.activeInHierarchy) Move(rb, dt);
            Touch();
        }

        // A body moves by its velocity; a sweep stops it at the first solid box on the way, so a fast
        // ball cannot pass through an agent between two frames.
        static void Move(Rigidbody rb, float dt)
        {
            if (rb.useGravity) rb.linearVelocity += gravity * dt;
            Vector3 d = rb.linearVelocity * dt;
            if (d.sqrMagnitude < 1e-12f) return;
            var own = new List<Collider>();
            foreach (var c in rb.GetComponentsInChildren<Collider>())
                if (c.Active && !c.isTrigger && c.attachedRigidbody == rb) own.Add(c);
            if (own.Count == 0) { rb.transform.position += d; return; }
            Bounds box = own[0].bounds;
            foreach (var c in own) box.Encapsulate(c.bounds);
            float len = d.magnitude, best = len;
            Vector3 dir = d / len, normal = Vector3.zero;
            Collider hitCollider = null;
            foreach (var c in colliders)
            {
                if (!c.Active || c.isTrigger || c.transform.root == rb.transform.root || own.Exists(o => Ignored(o, c))) continue;
                Bounds e = c.bounds;
                e.extents += box.extents;
                if (Inside(e, box.center)) continue;
                if (Slab(e, box.center, dir, best, out float t, out Vector3 n) && (hitCollider == null || t < best))
                {
                    best = t; normal = n; hitCollider = c;
                }
            }
            if (hitCollider == null) { rb.transform.position += d; return; }
            rb.transform.position += dir * Math.Max(0f, best - 0.001f);
            float into = Vector3.Dot(rb.linearVelocity, normal);
            if (into < 0) rb.linearVelocity -= normal * into;
            // Meeting a collider without a Rigidbody from above, the body rests on its top.
            if (normal.y > 0.7f && hitCollider.attachedRigidbody == null)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        static GameObject Owner(Collider c) => c.attachedRigidbody?.gameObject ?? c.gameObject;

        // Trigger and contact pairs that began or ended this frame send their messages. A collider
        // that is switched off or destroyed leaves its pairs without an exit message.
        static void Touch()
        {
            // Each collider's box, body and whether it moves, found once a frame.
            var active = new List<(Collider c, Bounds b, Rigidbody rb, bool dyn)>();
            foreach (var c in colliders)
                if (c.Active) { var rb = c.attachedRigidbody; active.Add((c, c.bounds, rb, Dynamic(c, rb))); }
            var nowTriggers = new HashSet<(Collider, Collider)>();
            var nowContacts = new Dictionary<(GameObject, GameObject), (Collider, Collider)>();
            for (int i = 0; i < active.Count; i++)
                for (int j = i + 1; j < active.Count; j++)
                {
                    var (a, ab, ra, ad) = active[i];
                    var (b, bb, rbb, bd) = active[j];
                    if (!ad && !bd) continue;
                    if (a.transform.root == b.transform.root || Ignored(a, b)) continue;
                    if (a.isTrigger || b.isTrigger)
                    {
                        if (ab.Intersects(bb)) nowTriggers.Add(a.id < b.id ? (a, b) : (b, a));
                        continue;
                    }
                    if ((ra == null || ra.isKinematic) && (rbb == null || rbb.isKinematic)) continue;
                    ab.extents += Vector3.one * 0.01f;
                    if (!ab.Intersects(bb)) continue;
                    var key = (Owner(a), Owner(b));
                    if (!nowContacts.ContainsKey(key) && !nowContacts.ContainsKey((key.Item2, key.Item1))) nowContacts[key] = (a, b);
                }

            var messages = new List<Action>();
            foreach (var p in nowTriggers)
                if (!triggers.Contains(p))
                {
                    var (a, b) = p;
                    messages.Add(() => { Engine.Send(a.gameObject, "OnTriggerEnter", b); Engine.Send(b.gameObject, "OnTriggerEnter", a); });
                }
            foreach (var p in triggers)
                if (!nowTriggers.Contains(p) && p.Item1.Active && p.Item2.Active)
                {
                    var (a, b) = p;
                    messages.Add(() => { Engine.Send(a.gameObject, "OnTriggerExit", b); Engine.Send(b.gameObject, "OnTriggerExit", a); });
                }
            // Only OnCollisionEnter is sent, with a single contact point at the middle of the two
            // boxes' overlap. Unity also sends OnCollisionStay, OnCollisionExit and OnTriggerStay,
            // and gives real contact points with normals.
            foreach (var kv in nowContacts)
                if (!contacts.ContainsKey(kv.Key) && !contacts.ContainsKey((kv.Key.Item2, kv.Key.Item1)))
                {
                    var (a, b) = kv.Value;
                    Bounds ab = a.bounds, bb = b.bounds;
                    Vector3 point = (Vector3.Max(ab.min, bb.min) + Vector3.Min(ab.max, bb.max)) * 0.5f;
                    messages.Add(() =>
                    {
                        Engine.Send(kv.Key.Item1, "OnCollisionEnter", Contact(b, point));
                        Engine.Send(kv.Key.Item2, "OnCollisionEnter", Contact(a, point));
                    });
                }
            triggers = nowTriggers;
            contacts = nowContacts;
            foreach (var m in messages) m();
        }

        static Collision Contact(Collider other, Vector3 point) => new Collision
        {
            collider = other,
            rigidbody = other.attachedRigidbody,
            contacts = new[] { new ContactPoint { point = point } }
        };
    }
}
