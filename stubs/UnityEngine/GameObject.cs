// Stands in for Unity's engine: GameObject (activation, components, lookup, messages).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keep, prefab;
        bool m_active = true;
        readonly Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            Attach(m_transform);
            Host.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        /// <summary>
        /// Any string is stored, unlike Unity, which throws a UnityException when a tag that is not
        /// defined in the tag manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is stored, unlike Unity, which accepts only layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent) if (!t.gameObject.m_active) return false;
                return !destroyed;
            }
        }
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
        public void SetActive(bool value)
        {
            if (value == m_active) return;
            m_active = value;
            Host.RefreshTree(this);
        }
        internal void SetActiveRaw(bool value) { m_active = value; }
        public bool CompareTag(string tag) { return this.tag == tag; }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null) { Host.behaviours.Add(mb); Host.Refresh(mb); }
        }

        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T GetComponent<T>() { foreach (Component c in components) if (c is T) return (T)(object)c; return default(T); }
        public Component GetComponent(string type) { foreach (Component c in components) if (c.GetType().Name == type) return c; return null; }
        public Component[] GetComponents(Type type) { return components.FindAll(c => type.IsInstanceOfType(c)).ToArray(); }
        public T[] GetComponents<T>() { return Array.ConvertAll(GetComponents(typeof(T)), c => (T)(object)c); }

        public Component GetComponentInChildren(Type type) { Component[] all = GetComponentsInChildren(type, false); return all.Length > 0 ? all[0] : null; }
        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Array.ConvertAll(GetComponentsInChildren(typeof(T), includeInactive), c => (T)(object)c); }
        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (type.IsInstanceOfType(c)) found.Add(c);
            foreach (Transform child in go.m_transform.children) Collect(child.gameObject, type, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public void SendMessage(string methodName) { Host.Send(this, methodName, null, false, SendMessageOptions.RequireReceiver, 0); }
        public void SendMessage(string methodName, object value) { Host.Send(this, methodName, value, true, SendMessageOptions.RequireReceiver, 0); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { Host.Send(this, methodName, value, true, options, 0); }
        public void SendMessage(string methodName, SendMessageOptions options) { Host.Send(this, methodName, null, false, options, 0); }
        public void SendMessageUpwards(string methodName) { Host.Send(this, methodName, null, false, SendMessageOptions.RequireReceiver, -1); }
        public void SendMessageUpwards(string methodName, object value) { Host.Send(this, methodName, value, true, SendMessageOptions.RequireReceiver, -1); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) { Host.Send(this, methodName, value, true, options, -1); }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) { Host.Send(this, methodName, null, false, options, -1); }
        public void BroadcastMessage(string methodName) { Host.Send(this, methodName, null, false, SendMessageOptions.RequireReceiver, 1); }
        public void BroadcastMessage(string methodName, object parameter) { Host.Send(this, methodName, parameter, true, SendMessageOptions.RequireReceiver, 1); }
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) { Host.Send(this, methodName, parameter, true, options, 1); }
        public void BroadcastMessage(string methodName, SendMessageOptions options) { Host.Send(this, methodName, null, false, options, 1); }

        // Unity 4's shortcut properties.
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public Collider2D collider2D { get { return GetComponent<Collider2D>(); } }
        public Rigidbody2D rigidbody2D { get { return GetComponent<Rigidbody2D>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }
        public ParticleSystem particleSystem { get { return GetComponent<ParticleSystem>(); } }
        public Animation animation { get { return GetComponent<Animation>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }
        public GUIText guiText { get { return GetComponent<GUIText>(); } }

        // Active objects only; "a/b" is a path from a root object.
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int cut = path.IndexOf('/');
                foreach (GameObject go in Host.objects)
                    if (go.m_transform.parent == null && go.name == path.Substring(0, cut) && go.activeInHierarchy)
                    {
                        Transform t = go.m_transform.Find(path.Substring(cut + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (GameObject go in Host.objects) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        /// <summary>
        /// A tag that is not defined gives null here, unlike Unity, which throws a UnityException.
        /// FindGameObjectsWithTag below likewise gives an empty array where Unity throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Host.objects) if (go.tag == tag && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) { return Host.objects.FindAll(go => go.tag == tag && go.activeInHierarchy).ToArray(); }

        /// <summary>
        /// Only Quad gets vertices, uvs and triangles here, and no collider is ever added. Unity
        /// gives every primitive its mesh and a matching collider: a box for Cube, a sphere for
        /// Sphere, a capsule for Capsule and Cylinder, and a mesh collider for Plane and Quad.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            if (type == PrimitiveType.Quad)
            {
                Mesh m = filter.mesh;
                m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                m.RecalculateBounds();
            }
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}
