// Stands in for Unity's engine: Time, Application, Screen, SystemInfo and Debug.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, OSXWebPlayer = 3, WindowsWebPlayer = 5, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    // Simulated clock: the host's frame steps make all of it, realtimeSinceStartup included.
    public sealed class Time
    {
        static float m_time, m_delta, m_unscaledDelta, m_realtime;
        static int m_frame;
        internal static float levelStart;
        internal static bool inFixed;

        public static float time { get { return m_time; } }
        public static float deltaTime { get { return inFixed ? fixedDeltaTime : m_delta; } }
        public static float unscaledDeltaTime { get { return m_unscaledDelta; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup { get { return m_realtime; } }
        public static float timeSinceLevelLoad { get { return m_time - levelStart; } }
        public static int frameCount { get { return m_frame; } }

        internal static void Advance(float dt)
        {
            m_frame++;
            m_unscaledDelta = dt;
            m_delta = dt * timeScale;
            m_time += m_delta;
            m_realtime += dt;
        }
        internal static void Reset()
        {
            m_time = m_delta = m_unscaledDelta = m_realtime = levelStart = 0;
            m_frame = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }
    }

    public sealed class Application
    {
        public static void LoadLevel(string name) { Host.pendingLevel = name; }
        public static string loadedLevelName { get; internal set; } = "";
        public static string streamingAssetsPath { get { return Host.StreamingAssetsFolder; } }
        public static string persistentDataPath { get { return Host.DataFolder; } }
        public static string dataPath { get { return Path.GetDirectoryName(Path.GetFullPath(Host.StreamingAssetsFolder)); } }
        public static RuntimePlatform platform { get { return Host.Platform; } }
        public static NetworkReachability internetReachability { get { return Host.Reachability; } }
        /// <summary>
        /// Always false in this stub, whereas Unity gives true while the game runs inside the
        /// editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>
        /// Only logs the URL here, while Unity opens it in the system browser.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
        /// <summary>
        /// Only logs the call here, while Unity's web player calls the named function in the
        /// hosting page.
        /// </summary>
        public static void ExternalCall(string functionName, params object[] args) { Debug.Log("Application.ExternalCall: " + functionName + "(" + string.Join(", ", args) + ")"); }
        public static void ExternalEval(string script) { Debug.Log("Application.ExternalEval: " + script); }
        public static void Quit()
        {
            foreach (MonoBehaviour b in Host.behaviours.ToArray()) if (b.live) Host.Call(b, "OnApplicationQuit");
            PlayerPrefs.Save();
            Host.QuitRequested = true;
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// Starts at 1024 by 768 and changes only if the host sets it, while Unity reports the real
        /// screen size.
        /// </summary>
        public static int width { get; internal set; } = 1024;
        public static int height { get; internal set; } = 768;
    }

    public sealed class SystemInfo
    {
        static string id;
        // A random id made once and kept in the data folder.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (id != null) return id;
                string file = Path.Combine(Host.DataFolder, "device_id");
                if (File.Exists(file)) return id = File.ReadAllText(file).Trim();
                Directory.CreateDirectory(Host.DataFolder);
                File.WriteAllText(file, id = Guid.NewGuid().ToString("N"));
                return id;
            }
        }
        /// <summary>
        /// Always Handheld here, and the model names only the processor architecture, while Unity
        /// reports the actual device.
        /// </summary>
        public static DeviceType deviceType { get { return DeviceType.Handheld; } }
        public static string deviceModel { get { return "Generic " + RuntimeInformation.OSArchitecture; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
        internal static void Reset() { id = null; }
    }

    public sealed class Debug
    {
        static void Write(string kind, object message)
        {
            lock (Host.LogWriter) { Host.LogWriter.WriteLine(kind + (message == null ? "Null" : message.ToString())); Host.LogWriter.Flush(); }
        }
        public static void Log(object message) { Write("", message); }
        /// <summary>
        /// The context object is dropped here, while Unity uses it to highlight that object in the
        /// editor.
        /// </summary>
        public static void Log(object message, Object context) { Write("", message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogWarning(object message, Object context) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogError(object message, Object context) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
        public static void LogException(Exception exception, Object context) { Write("Exception: ", exception); }
    }
}
