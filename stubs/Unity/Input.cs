// Stand-in for the Unity engine's Time, Input, KeyCode, Debug, Application and Screen. The clock is
// the frame clock of Engine; keys are pressed by the host or a test through Input.Press/Release
// (stand-in controls, not Unity API), and a press shows as GetKeyDown for the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Reads the scaled deltaTime, so a timeScale of 0.5 with a 0.02 s frame gives 0.01 here,
        /// unlike Unity, where this ignores timeScale and gives 0.02.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// Follows the frame clock, unlike Unity, where this is wall-clock time that also passes
        /// between frames.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static double realtimeSinceStartupAsDouble => time;
        public static double timeAsDouble => time;
        public static float fixedTime => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// No smoothing: this equals deltaTime, unlike Unity, which averages it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; private set; }
        /// <summary>
        /// time ignores timeScale and deltaTime is not capped at maximumDeltaTime, unlike Unity,
        /// where Time.time follows timeScale and deltaTime is capped.
        /// </summary>
        internal static void Advance(float seconds) { deltaTime = seconds * timeScale; time += seconds; frameCount++; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7
    }

    public static partial class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;

        /// <summary>Stand-in control: the key goes down at the start of the next frame and stays held until Release.</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }
        /// <summary>Stand-in control: the key comes up at the start of the next frame.</summary>
        public static void Release(KeyCode key) { released.Add(key); }
        /// <summary>Stand-in control: presses the key for exactly one frame.</summary>
        public static void Tap(KeyCode key) { Press(key); Release(key); }

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            foreach (KeyCode k in pressed) { down.Add(k); held.Add(k); }
            foreach (KeyCode k in released) { if (!pressed.Contains(k)) held.Remove(k); up.Add(k); }
            // A tap (press and release before the frame) is held for this one frame only.
            foreach (KeyCode k in released) if (pressed.Contains(k)) Engine.Post(() => held.Remove(k));
            pressed.Clear(); released.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        /// <summary>
        /// Here and in the two lines below, an unknown name gives false, unlike Unity, which throws
        /// an ArgumentException.
        /// </summary>
        public static bool GetKey(string name) => TryParse(name, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryParse(name, out KeyCode k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryParse(name, out KeyCode k) && GetKeyUp(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// GetAxis and GetAxisRaw give 0 for any name, unlike Unity, which reads the configured
        /// axis.
        /// </summary>
        public static float GetAxis(string name) => 0f;
        public static float GetAxisRaw(string name) => 0f;
        private static bool TryParse(string name, out KeyCode key)
        {
            name = name.Replace(" ", "");
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            return Enum.TryParse(name, true, out key);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public static event Action<string, LogType> Logged;
        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[Unity:" + type + "] " + text);
            Logged?.Invoke(text, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception ex) => Write(LogType.Exception, ex);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
        public static bool isDebugBuild => false;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsServer = 44, LinuxServer = 45 }

    public static partial class Application
    {
        public static string dataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valheim-persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string version => "0.220.5";
        public static string unityVersion => "6000.0.stand-in";
        public static string productName => "Valheim";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; }
        public static bool isFocused => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static event Action quitting;
        /// <summary>
        /// Debug.Write does not raise this event, unlike Unity, where every log message raises it.
        /// </summary>
        public static event Action<string, string, LogType> logMessageReceived;
        public static void Quit() { quitting?.Invoke(); Quitting = true; }
        /// <summary>Stand-in: set once Quit was called; the host's loop stops on it.</summary>
        public static bool Quitting { get; private set; }
        /// <summary>
        /// Only logs the URL, unlike Unity, which opens it.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
    }
}
