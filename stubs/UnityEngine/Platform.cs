// Stand-in for Unity: Input, Screen, Time, Application, PlayerPrefs and SceneManager. Not Unity;
// only the members TowerTime's client calls. Input is fed by the player through StandIn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, Plus = 43, Minus = 45, Equals = 61, A = 97, D = 100, S = 115, W = 119,
        KeypadMinus = 269, KeypadPlus = 270, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        static readonly bool[] MouseHeld = new bool[3], MouseDown = new bool[3];

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        /// <summary>The player has no touch screen.</summary>
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds (no touches).");
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => MouseHeld[button];
        public static bool GetMouseButtonDown(int button) => MouseDown[button];

        internal static void SetKey(KeyCode key, bool held)
        {
            if (held && Held.Add(key)) Down.Add(key);
            if (!held) Held.Remove(key);
        }

        internal static void SetMouseButton(int button, bool held)
        {
            if (held && !MouseHeld[button]) MouseDown[button] = true;
            MouseHeld[button] = held;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Array.Clear(MouseDown, 0, 3);
            mouseScrollDelta = Vector2.zero;
        }

        internal static void Reset()
        {
            EndFrame();
            Held.Clear();
            Array.Clear(MouseHeld, 0, 3);
            mousePosition = default;
        }
    }

    public static class Screen
    {
        public static int width => StandIn.ScreenWidth;
        public static int height => StandIn.ScreenHeight;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }

    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13 }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string p = StandIn.DataPath ?? Environment.GetEnvironmentVariable("TOWERTIME_DATA");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TowerTime");
                p = Path.GetFullPath(p);
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string version => "0.1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>Asked before quitting; any handler answering false cancels the quit.</summary>
        public static event Func<bool> wantsToQuit;

        /// <summary>Quits at the end of the frame (through wantsToQuit); ends the player.</summary>
        public static void Quit() => StandIn.RequestQuit();

        internal static bool AskToQuit()
        {
            bool ok = true;
            if (wantsToQuit != null)
                foreach (Func<bool> h in wantsToQuit.GetInvocationList()) ok &= h();
            return ok;
        }

        internal static void Reset() => wantsToQuit = null;
    }

    /// <summary>
    /// Kept in persistentDataPath/PlayerPrefs.txt, one "TYPE KEY=VALUE" a line, TYPE being int, float
    /// or string (in a value, a backslash is written \\ and a line break \n), e.g.
    /// <c>string tt_cloud_url=http://127.0.0.1:8080</c>. Read on first use, written by Save and on quit.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, (string type, string value)> _map;
        static string _path;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, (string type, string value)> Map
        {
            get
            {
                string path = FilePath;
                if (_map != null && _path == path) return _map;
                _map = new Dictionary<string, (string, string)>();
                _path = path;
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        int sp = line.IndexOf(' '), eq = line.IndexOf('=');
                        if (sp <= 0 || eq < sp) continue;
                        _map[line.Substring(sp + 1, eq - sp - 1)] = (line.Substring(0, sp), Unescape(line.Substring(eq + 1)));
                    }
                return _map;
            }
        }

        static string Get(string key, string type) => Map.TryGetValue(key, out var v) && v.type == type ? v.value : null;

        public static int GetInt(string key, int defaultValue = 0) =>
            int.TryParse(Get(key, "int"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            float.TryParse(Get(key, "float"), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Get(key, "string") ?? defaultValue;
        public static void SetInt(string key, int value) => Map[key] = ("int", value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Map[key] = ("float", value.ToString("R", CultureInfo.InvariantCulture));
        public static void SetString(string key, string value) => Map[key] = ("string", value ?? "");
        public static bool HasKey(string key) => Map.ContainsKey(key);
        public static void DeleteKey(string key) => Map.Remove(key);

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in Map.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                sb.Append(kv.Value.type).Append(' ').Append(kv.Key).Append('=').Append(kv.Value.value.Replace("\\", "\\\\").Replace("\n", "\\n")).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? '\n' : s[i]); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        internal static void Reset() { _map = null; _path = null; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { buildIndex = 0 };

        /// <summary>At the end of the frame every object is destroyed and the scene starts again as the player started it.</summary>
        public static void LoadScene(int sceneBuildIndex) => StandIn.RequestReload();
    }
}
