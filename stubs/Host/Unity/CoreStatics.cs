// Stand-in for the host (Unity engine): not the real library. Written from the mod's calls.
// Time, Application, Debug (logging), Input and the plain settings classes.

using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Simulated clock: each HostLoop.Frame() is 1/60 s of unscaled time.
    public static partial class Time
    {
        static double clock, fixedClock, unscaledClock;
        static float frameDelta, unscaledDelta;
        /// <summary>
        /// The fixed step defaults to 1/60 s here, whereas Unity's default fixedDeltaTime is 0.02
        /// s.
        /// </summary>
        static float fixedDelta = 1f / 60f;
        static float scale = 1f;

        public static float deltaTime => HostLoop.inFixedStep ? fixedDelta : frameDelta;
        public static float fixedDeltaTime { get => fixedDelta; set => fixedDelta = value; }
        public static float time => (float)timeAsDouble;
        public static float fixedTime => (float)fixedClock;
        public static float unscaledTime => (float)unscaledClock;
        public static float unscaledDeltaTime => unscaledDelta;
        /// <summary>
        /// This returns the simulated unscaled clock, which moves only when a frame runs, unlike
        /// Unity, which reports wall-clock time since startup.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledClock;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static int frameCount { get; private set; }

        internal static double timeAsDouble => HostLoop.inFixedStep ? fixedClock : clock;
        internal static double unscaledTimeAsDouble => unscaledClock;

        internal static void HostBeginFrame(float unscaled)
        {
            frameCount++;
            unscaledDelta = unscaled;
            unscaledClock += unscaled;
            frameDelta = unscaled * scale;
            clock += frameDelta;
        }

        internal static void HostFixedStep() => fixedClock += fixedDelta;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool runInBackground { get; set; }
        /// <summary>
        /// This is always true here, unlike Unity, which returns false in the Editor outside Play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;

        // Set by Quit(); the host's loop stops when it sees it.
        public static bool HostQuitRequested;

        /// <summary>
        /// This only sets HostQuitRequested and shuts nothing down, unlike a Unity player, which
        /// exits.
        /// </summary>
        public static void Quit() => HostQuitRequested = true;

        [ThreadStatic] static bool raising;

        internal static void HostRaiseLog(string condition, string stackTrace, LogType type)
        {
            if (raising) return;
            raising = true;
            try { logMessageReceived?.Invoke(condition, stackTrace, type); }
            catch (Exception e) { Console.WriteLine("[Exception] in logMessageReceived: " + e); }
            finally { raising = false; }
        }
    }

    public static partial class Debug
    {
        static void Write(LogType type, string message, string stack)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.WriteLine(prefix + message);
            Application.HostRaiseLog(message, stack, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");
            if (exception.StackTrace != null) Console.WriteLine(exception.StackTrace);
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // Keys the host presses: held until released; "down"/"up" hold for the frame they happen in.
    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();

        public static void HostPress(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
        }

        public static void HostRelease(KeyCode key)
        {
            if (held.Remove(key)) up.Add(key);
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        internal static void HostEndFrame()
        {
            down.Clear();
            up.Clear();
        }

        internal static void HostReset()
        {
            held.Clear();
            HostEndFrame();
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are fixed defaults that can be set, unlike Unity, where width and height are
        /// read-only and report the actual screen or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class QualitySettings
    {
        public static bool streamingMipmapsActive { get; set; }
    }

    public static partial class SystemInfo
    {
        // No graphics device on this host (like a dedicated server); settable for tests.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
}
