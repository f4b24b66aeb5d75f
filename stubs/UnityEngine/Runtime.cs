// Stand-in for the Unity engine (not available here; this is not the real engine): time, input
// (set by EngineHost for one frame), console logging, application settings and the social API.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get { return 1f / 30f; } }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public struct Touch
    {
        public int fingerId;
    }

    public static class Input
    {
        internal static bool pointerDown;
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }
        public static bool GetMouseButtonDown(int button) { return button == 0 && pointerDown; }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }

        public static Touch[] touches
        {
            get { return pointerDown ? new[] { new Touch { fingerId = 0 } } : new Touch[0]; }
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[error] " + message); }
    }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public static string version { get { return "1.21"; } }

        // Offline when the environment variable GAME_OFFLINE is 1.
        public static NetworkReachability internetReachability
        {
            get { return Environment.GetEnvironmentVariable("GAME_OFFLINE") == "1" ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        // The folder named by PERSISTENT_DATA_PATH, else "saves" beside the program; created if missing.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "saves");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    // No game service is signed in, so a report never succeeds.
    public static class Social
    {
        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback(false); }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
