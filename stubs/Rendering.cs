// Stand-in for Unity: meshes, materials, textures, renderers, particle systems, the Animator and
// the Camera. They keep their data; nothing is drawn. Written from what the game's code calls.
// Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps mesh, texture, material, renderer and animator data in memory so that game code can
    /// read back what it set; nothing is rendered, and the Animator runs only the states the host
    /// adds, moving through them when Tick is called.
    /// </summary>
    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds { get; set; }
        public Vector3[] vertices
        {
            get => m_Vertices;
            set
            {
                m_Vertices = value;
                if (value.Length == 0) { bounds = default; return; }
                var b = new Bounds(value[0], Vector3.zero);
                foreach (var v in value) b.Encapsulate(new Bounds(v, Vector3.zero));
                bounds = b;
            }
        }
        public void Clear() { m_Vertices = new Vector3[0]; triangles = new int[0]; }
        /// <summary>
        /// Unlike Unity, which computes vertex normals here, this does nothing.
        /// </summary>
        public void RecalculateNormals() { }
    }

    public class Texture2D : Object
    {
        readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public bool isReadable => true;
        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        Color GetPixel(int x, int y) =>
            pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
    }

    public class Sprite : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Texture2D mainTexture;
        public bool enableInstancing;
        public Material() { }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            mainTexture = source.mainTexture;
            foreach (var kv in source.properties) properties[kv.Key] = kv.Value;
        }
        /// <summary>
        /// True only for names set through SetColor on this material or on the material it was
        /// copied from, unlike Unity, which checks the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color c) => properties[name] = c;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class Renderer : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        [SerializeField] internal Material m_Material;
        bool instanced;
        MaterialPropertyBlock block;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set { m_Material = value; instanced = false; } }
        // As in Unity, the first read makes this renderer its own copy.
        public Material material
        {
            get
            {
                if (!instanced && m_Material != null) { m_Material = new Material(m_Material); instanced = true; }
                return m_Material;
            }
            set { m_Material = value; instanced = true; }
        }
        public Bounds bounds
        {
            // Only scales the mesh's local box by the absolute lossy scale and moves its centre;
            // unlike Unity, rotation does not widen the box.
            get
            {
                var mf = GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(local.center),
                    Vector3.Scale(local.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
        /// <summary>
        /// Leaves b untouched, unlike Unity, which fills it with the renderer's current block.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = b; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Unlike Unity, reading this does not make a per-object copy of the mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class ParticleSystem : Component
    {
        public void Play() { }
        public void Stop() { }
    }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public struct AnimatorStateInfo
    {
        internal string name;
        public float normalizedTime { get; internal set; }
        public bool IsName(string n) => name != null && name == n;
    }

    /// <summary>A state that the host sets up (Host.AddState): entered by a trigger, it lasts its
    /// length, may call one method on the object at its end and may lead on to a next state.</summary>
    [Serializable]
    public class AnimatorState
    {
        public string name, trigger, endEvent, next;
        public float length = 1f;
        public StateMachineBehaviour[] behaviours = new StateMachineBehaviour[0];
    }

    public class Animator : Behaviour
    {
        [SerializeField] internal List<AnimatorState> states = new List<AnimatorState>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        readonly HashSet<string> triggers = new HashSet<string>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        AnimatorState current;
        float elapsed;

        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>
        /// Sets the value at once and ignores the damping, unlike Unity, which moves it there over
        /// time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => floats[name] = value;
        public void SetBool(string name, bool value) => bools[name] = value;
        public void SetTrigger(string name) => triggers.Add(name);
        public void SetLayerWeight(int layer, float weight) => layerWeights[layer] = weight;

        /// <summary>
        /// The layer argument is ignored; layer weights are stored but never read.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Info();
        AnimatorStateInfo Info() => current == null ? default :
            new AnimatorStateInfo { name = current.name, normalizedTime = elapsed / Math.Max(current.length, 1e-4f) };

        void Enter(AnimatorState s)
        {
            if (current != null) foreach (var b in current.behaviours) b.OnStateExit(this, Info(), 0);
            current = s;
            elapsed = 0f;
            if (s != null) foreach (var b in s.behaviours) b.OnStateEnter(this, Info(), 0);
        }

        internal void Tick(float dt)
        {
            foreach (var s in states)
                if (s.trigger != null && triggers.Remove(s.trigger)) { Enter(s); return; }
            if (current == null) return;
            elapsed += dt;
            if (elapsed < current.length) return;
            var ended = current;
            if (ended.endEvent != null) Engine.Send(gameObject, ended.endEvent);
            if (current == ended) Enter(states.Find(s => s.name == ended.next));
        }

        internal override void OnRegister() => Host.animators.Add(this);
        internal override void OnUnregister() => Host.animators.Remove(this);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                foreach (var c in Host.cameras)
                    if (c.m_Enabled && c.CompareTag("MainCamera") && c.gameObject.IsLive && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        float Focal => Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Perspective projection over Screen.width and Screen.height; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformDirection(p - transform.position);
            if (Math.Abs(v.z) < 1e-6f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, v.z);
            return new Vector3(Screen.width * 0.5f + v.x / v.z * Focal, Screen.height * 0.5f + v.y / v.z * Focal, v.z);
        }

        public Ray ViewportPointToRay(Vector3 vp)
        {
            Vector3 local = new Vector3((vp.x - 0.5f) * Screen.width / Focal, (vp.y - 0.5f) * Screen.height / Focal, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }

        internal override void OnRegister() => Host.cameras.Add(this);
        internal override void OnUnregister() => Host.cameras.Remove(this);
    }
}
