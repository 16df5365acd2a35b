// Stand-in for Unity: the host calls that Unity's editor and player would make, for the example and
// the tests alone: load a scene, mark a prefab, register a resource, feed keys and the mouse, step a
// frame, unload everything. Not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<Animator> animators = new List<Animator>();
        internal static readonly List<Camera> cameras = new List<Camera>();
        internal static readonly List<NavMeshAgent> navAgents = new List<NavMeshAgent>();

        /// <summary>Every log line, as it is written.</summary>
        public static Action<LogType, string> Logged;
        public static bool PrintLog = true;

        /// <summary>Builds a scene: its objects wake (Awake, OnEnable) only once all are built.</summary>
        public static void LoadScene(Action build)
        {
            Engine.suspend++;
            try { build(); }
            finally { Engine.suspend--; }
            var roots = new List<GameObject>();
            foreach (var c in Engine.components.ToArray())
                if (!c.destroyed && c.go.transform.parent is null && !roots.Contains(c.go)) roots.Add(c.go);
            foreach (var root in roots) if (root.IsLive) Engine.WakeTree(root);
        }

        /// <summary>Makes the object a prefab: an asset that gets no lifecycle, physics or Find.</summary>
        public static GameObject MarkPrefab(GameObject go)
        {
            go.isAsset = true;
            return go;
        }

        public static void RegisterResource(string path, Object asset) => Resources.registry[path] = asset;

        public static string PlayerPrefsPath
        {
            get => PlayerPrefs.path;
            set { PlayerPrefs.path = value; PlayerPrefs.Reload(); }
        }

        /// <summary>A key or mouse button (KeyCode.Mouse0..2) goes down; it is held until released.</summary>
        public static void Press(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (Input.held.Remove(key)) Input.up.Add(key);
        }

        /// <summary>The mouse moves by this much during the next frame.</summary>
        public static void MoveMouse(float dx, float dy)
        {
            Input.mouseX += dx;
            Input.mouseY += dy;
        }

        /// <summary>One frame: Start, physics, Update, navigation, animation, coroutines, LateUpdate, Destroy.</summary>
        public static void Step(float deltaTime)
        {
            Engine.frameCount++;
            Engine.time += deltaTime;
            Engine.deltaTime = deltaTime;

            var scripts = Engine.behaviours.ToArray();
            foreach (var mb in scripts)
                if (Running(mb) && !mb.started) { mb.started = true; Engine.Call(mb, "Start"); }
            Physics.Step(deltaTime);
            foreach (var mb in scripts)
                if (Running(mb) && mb.started) Engine.Call(mb, "Update");
            foreach (var agent in navAgents.ToArray())
                if (agent.isOnNavMesh && agent.gameObject.IsLive) agent.Tick(deltaTime);
            foreach (var animator in animators.ToArray())
                if (animator.enabled && animator.gameObject.IsLive && animator.gameObject.activeInHierarchy) animator.Tick(deltaTime);
            foreach (var co in Engine.coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (co.Ready()) co.Advance();
            }
            Engine.coroutines.RemoveAll(c => c.done);
            foreach (var mb in scripts)
                if (Running(mb) && mb.started) Engine.Call(mb, "LateUpdate");

            var due = Engine.pendingDestroy.FindAll(p => p.at <= Engine.time + 1e-9);
            Engine.pendingDestroy.RemoveAll(p => p.at <= Engine.time + 1e-9);
            foreach (var (obj, _) in due) Engine.DestroyNow(obj);

            Input.EndFrame();
        }

        static bool Running(MonoBehaviour mb) =>
            !mb.destroyed && mb.awoken && mb.m_Enabled && mb.gameObject.IsLive && mb.gameObject.activeInHierarchy;

        /// <summary>Steps frames of deltaTime until the seconds have passed or until stop says so.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f, Func<bool> stop = null)
        {
            for (float t = 0; t < seconds - 1e-6f && !(stop?.Invoke() ?? false); t += deltaTime) Step(deltaTime);
        }

        /// <summary>Unloads every object and resets time, input, physics and resources.</summary>
        public static void Unload()
        {
            foreach (var c in Engine.components.ToArray())
                if (!c.destroyed && c.go.transform.parent is null) Engine.DestroyNow(c.go);
            Engine.pendingDestroy.Clear();
            Engine.coroutines.Clear();
            Engine.time = 0;
            Engine.frameCount = 0;
            Engine.deltaTime = 0;
            Input.held.Clear();
            Input.EndFrame();
            Resources.registry.Clear();
            Physics.Reset();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }
}
