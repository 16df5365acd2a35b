// Stand-in for Unity: Time, Input, Debug, PlayerPrefs, Resources, Cursor, Screen, Gizmos and
// Graphics, written from what the game's code calls. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Gives game code the frame clock, key and mouse state, logging, saved settings and registered
    /// objects, all from static state that the engine and host fill in; the drawing calls do
    /// nothing.
    /// </summary>
    public static class Time
    {
        public static float time => (float)Engine.time;
        public static float deltaTime => Engine.deltaTime;
        public static int frameCount => Engine.frameCount;
    }

    public enum KeyCode
    {
        None, Space, Escape, Return, LeftShift, LeftControl, UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0, Mouse1, Mouse2
    }

    /// <summary>Fed by the host (Host.Press, Host.Release, Host.MoveMouse); read by the game during the next frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static float mouseX, mouseY;

        // What lasts one frame: keys gone down or up, and the mouse's movement.
        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            mouseX = mouseY = 0f;
        }

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => up.Contains(KeyCode.Mouse0 + b);

        /// <summary>
        /// Only "Jump" is mapped, to Space; other names give false, where Unity throws for a button
        /// that is not set up.
        /// </summary>
        public static bool GetButtonDown(string name) => name == "Jump" && GetKeyDown(KeyCode.Space);

        // The axes come from WASD and the arrow keys; "Mouse X" and "Mouse Y" are this frame's mouse movement.
        public static float GetAxisRaw(string axis)
        {
            float Pair(KeyCode neg, KeyCode neg2, KeyCode pos, KeyCode pos2) =>
                (held.Contains(pos) || held.Contains(pos2) ? 1f : 0f) - (held.Contains(neg) || held.Contains(neg2) ? 1f : 0f);
            if (axis == "Horizontal") return Pair(KeyCode.A, KeyCode.LeftArrow, KeyCode.D, KeyCode.RightArrow);
            if (axis == "Vertical") return Pair(KeyCode.S, KeyCode.DownArrow, KeyCode.W, KeyCode.UpArrow);
            if (axis == "Mouse X") return mouseX;
            if (axis == "Mouse Y") return mouseY;
            // Unknown axis names give 0, where Unity throws an ArgumentException.
            return 0f;
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        static string Stamp(string kind, object message) =>
            $"[{Engine.time,8:F2}s]{kind} {message}";

        static void Write(LogType type, string line)
        {
            Host.Logged?.Invoke(type, line);
            if (Host.PrintLog) Console.WriteLine(line);
        }

        public static void Log(object message) => Write(LogType.Log, Stamp("", message));
        public static void LogWarning(object message) => Write(LogType.Warning, Stamp(" WARNING", message));
        public static void LogError(object message) => Write(LogType.Error, Stamp(" ERROR", message));
        /// <summary>
        /// Unlike Unity, no stack trace is written.
        /// </summary>
        public static void LogException(Exception e) => Write(LogType.Exception, Stamp(" EXCEPTION", $"{e.GetType().Name}: {e.Message}"));
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
    }

    /// <summary>Kept in a file that outlives the run; the host may point it elsewhere.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        internal static string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIGame", "PlayerPrefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return values;
            }
        }

        internal static void Reload() => values = null;

        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue;

        /// <summary>
        /// Unlike Unity, nothing is written on quit; values reach the file only when Save is
        /// called.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var kv in Values) lines.Add(kv.Key + "\t" + kv.Value);
            File.WriteAllLines(path, lines);
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object =>
            registry.TryGetValue(path, out var o) ? o as T : null;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here; in Unity these are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawSphere(Vector3 c, float r) { }
        public static void DrawWireSphere(Vector3 c, float r) { }
        public static void DrawRay(Vector3 from, Vector3 d) { }
        public static void DrawLine(Vector3 a, Vector3 b) { }
    }

    public static class Graphics
    {
        public static void DrawMeshInstanced(Mesh mesh, int submesh, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
