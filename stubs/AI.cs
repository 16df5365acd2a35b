// Stand-in for Unity: UnityEngine.AI. An agent walks straight to its destination on the flat floor.
// Written from what the game's code calls. Not Unity's code.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The floor is flat, so the point itself is on the mesh.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // Always succeeds at the given point, whatever maxDistance and areaMask; Unity's
            // returns false when no NavMesh lies within maxDistance.
            hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f;
        public bool updateRotation = true;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; private set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 position)
        {
            transform.position = position;
            ResetPath();
            return true;
        }

        internal void Tick(float dt)
        {
            if (!hasPath || isStopped) { if (isStopped) velocity = Vector3.zero; return; }
            // Walks straight and level at full speed; Unity's agent follows a NavMesh path with
            // acceleration.
            Vector3 to = Flat(destination - transform.position);
            float dist = to.magnitude;
            if (dist <= 0.05f) { hasPath = false; velocity = Vector3.zero; return; }
            float step = Mathf.Min(speed * dt, dist);
            Vector3 dir = to / dist;
            transform.position += dir * step;
            velocity = dir * (dt > 0 ? step / dt : 0f);
            if (updateRotation) transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        internal override void OnRegister() => Host.navAgents.Add(this);
        internal override void OnUnregister() => Host.navAgents.Remove(this);
    }
}
