// Stands in for Unity's engine: Input (keys, mouse, touches, tilt), fed by the host through UnityEngine.Host.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only the keys listed here exist, so casting any other number to KeyCode gives a value that
    /// no Unity key name matches.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int tapCount { get; set; }
        public TouchPhase phase { get; set; }
    }

    public sealed class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly List<KeyValuePair<KeyCode, bool>> queue = new List<KeyValuePair<KeyCode, bool>>();
        static Dictionary<int, Vector2> fingers = new Dictionary<int, Vector2>();
        static Touch[] m_touches = new Touch[0];
        internal static Vector2[] wanted = new Vector2[0];

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return up.Contains(KeyCode.Mouse0 + button); }
        public static Vector3 mousePosition { get; internal set; }
        public static Vector3 acceleration { get; internal set; }
        public static Touch[] touches { get { return (Touch[])m_touches.Clone(); } }
        public static int touchCount { get { return m_touches.Length; } }
        public static Touch GetTouch(int index) { return m_touches[index]; }
        /// <summary>
        /// Setting this changes nothing in this stub: every entry in wanted is still reported as a
        /// touch, while Unity reports only one touch when multi-touch is off.
        /// </summary>
        public static bool multiTouchEnabled { get; set; } = true;

        internal static void Queue(KeyCode key, bool press) { queue.Add(new KeyValuePair<KeyCode, bool>(key, press)); }

        // Start of a frame: apply the queued changes, at most one per key, and work out the touch phases.
        internal static void NextFrame()
        {
            down.Clear(); up.Clear();
            var changed = new HashSet<KeyCode>();
            while (queue.Count > 0 && changed.Add(queue[0].Key))
            {
                KeyValuePair<KeyCode, bool> e = queue[0];
                queue.RemoveAt(0);
                if (e.Value) { if (held.Add(e.Key)) down.Add(e.Key); }
                else if (held.Remove(e.Key)) up.Add(e.Key);
            }

            var list = new List<Touch>();
            var now = new Dictionary<int, Vector2>();
            for (int i = 0; i < wanted.Length; i++)
            {
                Vector2 p = wanted[i], last;
                bool had = fingers.TryGetValue(i, out last);
                TouchPhase phase = !had ? TouchPhase.Began : last == p ? TouchPhase.Stationary : TouchPhase.Moved;
                // The tap count is always 1 here, whereas Unity counts quick repeated taps; no
                // touch is ever given the Canceled phase.
                list.Add(new Touch { fingerId = i, position = p, deltaPosition = had ? p - last : Vector2.zero, deltaTime = Time.deltaTime, tapCount = 1, phase = phase });
                now[i] = p;
            }
            foreach (var f in fingers)
                if (!now.ContainsKey(f.Key)) list.Add(new Touch { fingerId = f.Key, position = f.Value, deltaTime = Time.deltaTime, tapCount = 1, phase = TouchPhase.Ended });
            fingers = now;
            m_touches = list.ToArray();
        }

        internal static void Reset()
        {
            held.Clear(); down.Clear(); up.Clear(); queue.Clear(); fingers.Clear();
            m_touches = new Touch[0]; wanted = new Vector2[0];
            mousePosition = Vector3.zero; acceleration = Vector3.zero;
        }
    }
}
