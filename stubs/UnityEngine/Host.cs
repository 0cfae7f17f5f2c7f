// Stands in for Unity's engine: the player loop that Unity runs, driven by the host program (Player) and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        // Where PlayerPrefs, the device id and the download cache live (Application.persistentDataPath).
        public static string DataFolder = Path.Combine(Environment.CurrentDirectory, "PlayerData");
        // What Resources.Load reads and what Application.streamingAssetsPath points at.
        public static string ResourcesFolder = Path.Combine(Environment.CurrentDirectory, "Resources");
        public static string StreamingAssetsFolder = Path.Combine(Environment.CurrentDirectory, "StreamingAssets");
        // Where Debug.Log and friends write.
        public static TextWriter LogWriter = Console.Error;
        public static RuntimePlatform Platform = RuntimePlatform.Android;
        public static NetworkReachability Reachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        // Set by Application.Quit.
        public static bool QuitRequested { get; internal set; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        internal static int suspend;
        internal static string pendingLevel;
        static List<MonoBehaviour> pending = new List<MonoBehaviour>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo[]> methodCache = new Dictionary<(Type, string), MethodInfo[]>();
        static float fixedAccumulator;
        static GameObject mouseTarget;
        static bool mouseHeld;

        internal class Invocation { public MonoBehaviour owner; public string method; public float due, rate; }

        // ---- scenes ----
        public static void RegisterScene(string name, Action build) { scenes[name] = build; }

        // Loads a scene now: scene objects (not DontDestroyOnLoad, not prefabs) are destroyed, then the builder runs;
        // the Awake/OnEnable of what it creates come after it returns, as Unity's come after a scene is read.
        public static void LoadScene(string name)
        {
            Action build;
            if (!scenes.TryGetValue(name, out build)) { Debug.LogError("Level '" + name + "' couldn't be loaded because it has not been added to the build settings."); return; }
            foreach (GameObject go in objects.ToArray())
                if (go.transform.parent == null && !go.keep && !go.prefab) DestroyNow(go);
            Application.loadedLevelName = name;
            Time.levelStart = Time.time;
            suspend++;
            try { build(); }
            finally { Resume(); }
        }

        // Makes an object a prefab: inactive, kept across scene loads; Instantiate gives active copies of it.
        public static GameObject Prefab(GameObject go)
        {
            go.SetActive(false);
            go.prefab = true;
            return go;
        }

        // ---- the frame ----
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            Input.NextFrame();
            if (mouseTarget != null && Input.GetMouseButton(0)) SendMouse("OnMouseDrag");

            StartNew();

            fixedAccumulator += Time.deltaTime;
            while (Time.fixedDeltaTime > 0 && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    Each("FixedUpdate");
                    Physics2D.Step(Time.fixedDeltaTime);
                }
                finally { Time.inFixed = false; }
            }

            Each("Update");

            WWW.WaitPending(dt);
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && Ready(co)) Step(co);
            coroutines.RemoveAll(c => c.done);

            foreach (Invocation inv in invokes.ToArray())
            {
                if (inv.due > Time.time || !invokes.Contains(inv)) continue;
                if (inv.rate > 0) inv.due += inv.rate; else invokes.Remove(inv);
                if (!inv.owner.destroyed) Call(inv.owner, inv.method);
            }

            StartNew(); // as Unity's delayed start: what Update and coroutines made starts before LateUpdate
            Each("LateUpdate");
            // Sent to every started behaviour whose object has an enabled Camera, in list order
            // and with nothing drawn. Unity sends OnPostRender only after that camera has actually
            // rendered.
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && b.started) { Camera cam = b.GetComponent<Camera>(); if (cam != null && cam.enabled) Call(b, "OnPostRender"); }
            // Sent once per frame here. Unity sends OnGUI once for each GUI event, so usually
            // several times a frame, layout and repaint included.
            Each("OnGUI");

            var due = destroyQueue.FindAll(e => e.Value <= Time.time);
            destroyQueue.RemoveAll(e => e.Value <= Time.time);
            foreach (var e in due) DestroyNow(e.Key);

            if (pendingLevel != null) { string level = pendingLevel; pendingLevel = null; LoadScene(level); }
        }

        static void StartNew()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.live && !b.started) { b.started = true; Call(b, "Start"); }
        }

        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float left = seconds; left > 1e-5f && !QuitRequested; left -= dt) Frame(Math.Min(dt, left));
        }

        // Tests: every object destroyed at once, time, input, pending work and the PlayerPrefs cache cleared; scenes stay.
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); invokes.Clear(); destroyQueue.Clear(); pending.Clear();
            suspend = 0; pendingLevel = null; QuitRequested = false; fixedAccumulator = 0; mouseTarget = null; mouseHeld = false;
            Application.loadedLevelName = "";
            Time.Reset(); Input.Reset(); PlayerPrefs.Reset(); SystemInfo.Reset(); Resources.Reset();
            Screen.width = 1024; Screen.height = 768;
        }

        // ---- input fed by the host; key and button changes reach the scripts one change per key per frame ----
        public static void SetKey(KeyCode key, bool down) { Input.Queue(key, down); }
        // A press finds its object as Unity does: the nearest 2D collider under the point, seen by the main camera.
        public static void SetMouse(float x, float y, bool button)
        {
            bool press = button && !mouseHeld;
            mouseHeld = button;
            Input.mousePosition = new Vector3(x, y, 0);
            Input.Queue(KeyCode.Mouse0, button);
            if (press && mouseTarget == null && Camera.main != null)
            {
                Vector3 p = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                // Only 2D colliders are tested here, by their axis-aligned bounds, and the lowest
                // z wins. Unity's mouse events also reach 3D colliders, found by a ray cast from
                // the camera.
                foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
                {
                    Bounds b = c.bounds;
                    if (c.enabled && p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y && (mouseTarget == null || c.transform.position.z < mouseTarget.transform.position.z)) mouseTarget = c.gameObject;
                }
                SendMouse("OnMouseDown");
            }
            // On release this stub sends OnMouseUpAsButton and OnMouseExit wherever the pointer
            // is. Unity sends OnMouseUpAsButton only when the button is released over the collider
            // that was pressed. OnMouseEnter and OnMouseOver, which Unity sends while hovering,
            // are never sent here.
            if (!button && mouseTarget != null) { SendMouse("OnMouseUp"); SendMouse("OnMouseUpAsButton"); SendMouse("OnMouseExit"); mouseTarget = null; }
        }
        // Mouse button down on an object: OnMouseDown now, OnMouseDrag each frame until SetMouse(.., false) releases it.
        public static void Press(GameObject go)
        {
            mouseTarget = go;
            Input.Queue(KeyCode.Mouse0, true);
            SendMouse("OnMouseDown");
        }
        // A tap on an object: OnMouseDown, OnMouseUp, OnMouseUpAsButton and OnMouseExit (the finger leaves), at once.
        public static void Click(GameObject go) { Press(go); SetMouse(Input.mousePosition.x, Input.mousePosition.y, false); }
        // Fingers on the screen (fingerId = index); phases are worked out frame to frame. No arguments: all lifted.
        public static void SetTouches(params Vector2[] positions) { Input.wanted = positions; }
        public static void SetAcceleration(Vector3 acceleration) { Input.acceleration = acceleration; }
        // The app sent to the background (true), as a phone's home button does, or brought back (false).
        public static void Pause(bool paused)
        {
            // Only OnApplicationPause is sent. Unity also sends OnApplicationFocus when the app
            // loses or regains focus.
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                MethodInfo m = b.live ? FindMethod(b.GetType(), "OnApplicationPause", true, paused) : null;
                if (m != null) Invoke(b, m, paused);
            }
        }
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        static void SendMouse(string message) { if (mouseTarget != null) Send(mouseTarget, message, null, false, SendMessageOptions.DontRequireReceiver, 0); }

        // ---- life cycle ----
        internal static void Refresh(MonoBehaviour b)
        {
            if (suspend > 0) { pending.Add(b); return; }
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
                if (b.destroyed) return;
                active = b.gameObject.activeInHierarchy;
            }
            bool want = active && b.enabled;
            if (want == b.live) return;
            b.live = want;
            if (want) Call(b, "OnEnable");
            else
            {
                Call(b, "OnDisable");
                if (!b.gameObject.activeInHierarchy) StopCoroutines(b);
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) if (c is MonoBehaviour) Refresh((MonoBehaviour)c);
            foreach (Transform child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void Resume()
        {
            if (--suspend > 0) return;
            List<MonoBehaviour> list = pending;
            pending = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in list) Refresh(b);
        }

        internal static void DestroyNow(Object o)
        {
            if ((object)o == null || o.destroyed) return;
            GameObject go = o as GameObject;
            if (go != null)
            {
                go.transform.parent?.children.Remove(go.transform);
                DestroyTree(go);
            }
            else if (o is Component)
            {
                Teardown((Component)o);
                ((Component)o).gameObject.components.Remove((Component)o);
            }
            else o.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Teardown(c);
            foreach (Transform child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            go.destroyed = true;
            objects.Remove(go);
        }

        static void Teardown(Component c)
        {
            MonoBehaviour b = c as MonoBehaviour;
            if (b != null)
            {
                if (b.live) { b.live = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
                StopCoroutines(b);
                invokes.RemoveAll(i => i.owner == b);
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        static void Each(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.live && b.started) Call(b, message);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { routine = routine, owner = owner, method = method };
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour b) { foreach (Coroutine c in coroutines) if (c.owner == b) c.done = true; }

        static bool Ready(Coroutine co)
        {
            if (co.frame >= Time.frameCount) return false;
            if (co.wait is WaitForSeconds) return Time.time >= co.until;
            if (co.wait is Coroutine) return ((Coroutine)co.wait).done;
            if (co.wait is WWW) return ((WWW)co.wait).isDone;
            // Any other yielded object counts as yield null and resumes after the next frame's
            // Update. Unity resumes WaitForEndOfFrame after rendering and WaitForFixedUpdate after
            // the physics step.
            return true;
        }

        // Runs a routine to its next yield and notes what it waits for.
        static void Step(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (co.done) return;
            if (!more)
            {
                co.done = true;
                foreach (Coroutine w in co.waiters.ToArray()) if (!w.done && w.wait == co) Step(w);
                return;
            }
            object y = co.routine.Current;
            co.frame = Time.frameCount;
            if (y is IEnumerator) y = StartCoroutine(co.owner, (IEnumerator)y, null);
            co.wait = y;
            if (y is WaitForSeconds) co.until = Time.time + ((WaitForSeconds)y).seconds;
            Coroutine inner = y as Coroutine;
            if (inner != null) { if (inner.done) co.wait = null; else inner.waiters.Add(co); }
        }

        // ---- messages by reflection ----
        static MethodInfo[] Methods(Type type, string name)
        {
            MethodInfo[] found;
            if (methodCache.TryGetValue((type, name), out found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1) list.Add(m);
            return methodCache[(type, name)] = list.ToArray();
        }

        // The method a message with (or without) this argument reaches, or null.
        internal static MethodInfo FindMethod(Type type, string name, bool hasArg, object arg = null)
        {
            MethodInfo zero = null, one = null;
            foreach (MethodInfo m in Methods(type, name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0) zero = zero ?? m;
                else if (arg == null ? !ps[0].ParameterType.IsValueType || !hasArg : ps[0].ParameterType.IsInstanceOfType(arg)) one = one ?? m;
            }
            return hasArg ? one ?? zero : zero ?? one;
        }

        static void Invoke(MonoBehaviour b, MethodInfo m, object arg)
        {
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                object[] args = null;
                if (ps.Length == 1)
                    args = new[] { arg ?? (ps[0].HasDefaultValue ? ps[0].DefaultValue : ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
                IEnumerator routine = m.Invoke(b, args) as IEnumerator;
                if (routine != null) StartCoroutine(b, routine, m.Name);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Call(MonoBehaviour b, string message)
        {
            MethodInfo m = FindMethod(b.GetType(), message, false);
            if (m != null) Invoke(b, m, null);
        }

        // direction: 0 = this object, -1 = this and its parents, 1 = this and all its children. Inactive objects get nothing.
        internal static void Send(GameObject go, string name, object arg, bool hasArg, SendMessageOptions options, int direction)
        {
            bool received = false;
            if (direction < 0) for (Transform t = go.transform; t != null; t = t.parent) received |= Deliver(t.gameObject, name, arg, hasArg);
            else if (direction > 0) received = Broadcast(go, name, arg, hasArg);
            else received = Deliver(go, name, arg, hasArg);
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        static bool Broadcast(GameObject go, string name, object arg, bool hasArg)
        {
            bool received = Deliver(go, name, arg, hasArg);
            foreach (Transform child in go.transform.children.ToArray()) received |= Broadcast(child.gameObject, name, arg, hasArg);
            return received;
        }

        static bool Deliver(GameObject go, string name, object arg, bool hasArg)
        {
            if (!go.activeInHierarchy) return false;
            bool received = false;
            foreach (Component c in go.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null || b.destroyed) continue;
                MethodInfo m = FindMethod(b.GetType(), name, hasArg, arg);
                if (m != null) { Invoke(b, m, arg); received = true; }
            }
            return received;
        }
    }
}
