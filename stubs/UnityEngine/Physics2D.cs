// Stands in for Unity's engine: 2D physics, plainly (bodies integrate forces; overlaps raise trigger/collision messages; no response).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    public class PhysicsMaterial2D : Object
    {
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public class Rigidbody2D : Component
    {
        internal Vector2 force;
        internal float torque;
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; } // degrees per second
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float gravityScale { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public void AddForce(Vector2 f) { AddForce(f, ForceMode2D.Force); }
        public void AddForce(Vector2 f, ForceMode2D mode) { if (mode == ForceMode2D.Force) force += f; else velocity += f / mass; }
        public void AddTorque(float t) { AddTorque(t, ForceMode2D.Force); }
        public void AddTorque(float t, ForceMode2D mode)
        {
            if (mode == ForceMode2D.Force) torque += t;
            else if (inertia > 0) angularVelocity += t / inertia * Mathf.Rad2Deg;
        }
        // From the body's first box or circle; none (or an edge) leaves the body unable to turn.
        public float inertia
        {
            get
            {
                Vector3 s = transform.lossyScale;
                BoxCollider2D b = GetComponent<BoxCollider2D>();
                if (b != null) { float w = b.size.x * s.x, h = b.size.y * s.y; return mass * (w * w + h * h) / 12f; }
                CircleCollider2D c = GetComponent<CircleCollider2D>();
                if (c != null) { float r = c.radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y)); return mass * r * r / 2f; }
                return 0f;
            }
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody { get { return GetComponentInParent<Rigidbody2D>(); } }
        internal virtual Vector2[] WorldPoints() { return new Vector2[0]; }
        internal virtual bool IsEdge { get { return false; } }
        // World axis-aligned box around the collider.
        public Bounds bounds
        {
            get
            {
                Vector2[] pts = WorldPoints();
                if (pts.Length == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds b = new Bounds(pts[0], Vector3.zero);
                foreach (Vector2 p in pts) b.Encapsulate(p);
                return b;
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
        public Vector2 center { get { return offset; } set { offset = value; } }
        internal override Vector2[] WorldPoints()
        {
            Vector2 h = size / 2f;
            return new Vector2[] {
                transform.TransformPoint(offset + new Vector2(-h.x, -h.y)), transform.TransformPoint(offset + new Vector2(h.x, -h.y)),
                transform.TransformPoint(offset + new Vector2(h.x, h.y)), transform.TransformPoint(offset + new Vector2(-h.x, h.y)) };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        public Vector2 offset { get; set; }
        public Vector2 center { get { return offset; } set { offset = value; } }
        internal override Vector2[] WorldPoints()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            Vector2 c = transform.TransformPoint(offset);
            return new Vector2[] { c - new Vector2(r, r), c + new Vector2(r, r) };
        }
    }

    public class EdgeCollider2D : Collider2D
    {
        public Vector2[] points { get; set; } = { new Vector2(-0.5f, 0), new Vector2(0.5f, 0) };
        public int pointCount { get { return points.Length; } }
        public int edgeCount { get { return points.Length - 1; } }
        internal override bool IsEdge { get { return true; } }
        internal override Vector2[] WorldPoints()
        {
            Vector2[] w = new Vector2[points.Length];
            for (int i = 0; i < w.Length; i++) w[i] = transform.TransformPoint(points[i]);
            return w;
        }
    }

    public struct ContactPoint2D
    {
        public Vector2 point;
        public Vector2 normal;
        public Collider2D collider;
        public Collider2D otherCollider;
    }

    // What a collider's object is told about the other one.
    public class Collision2D
    {
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody { get; internal set; }
        public GameObject gameObject { get { return collider.gameObject; } }
        public Transform transform { get { return collider.transform; } }
        public ContactPoint2D[] contacts { get; internal set; }
    }

    public static class Physics2D
    {
        /// <summary>
        /// Unity's default gravity is (0, -9.81).
        /// </summary>
        public static Vector2 gravity = Vector2.zero; // the game is seen from above: no gravity in its project settings
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        // One fixed step: integrate every dynamic body, then report contacts that began or ended.
        internal static void Step(float dt)
        {
            foreach (Rigidbody2D rb in Object.FindObjectsOfType<Rigidbody2D>())
            {
                // A kinematic body never moves here, even with a velocity set, whereas Unity moves
                // a kinematic Rigidbody2D by its velocity.
                if (rb.isKinematic || !rb.gameObject.activeInHierarchy) { rb.force = Vector2.zero; rb.torque = 0; continue; }
                Vector2 v = rb.velocity + dt * (gravity * rb.gravityScale + rb.force / rb.mass);
                rb.velocity = v * (1f / (1f + dt * rb.drag));
                float inertia = rb.inertia, w = rb.angularVelocity;
                if (inertia > 0) w += dt * rb.torque / inertia * Mathf.Rad2Deg;
                rb.angularVelocity = w * (1f / (1f + dt * rb.angularDrag));
                rb.force = Vector2.zero; rb.torque = 0;
                Vector3 p = rb.transform.position;
                rb.transform.position = new Vector3(p.x + rb.velocity.x * dt, p.y + rb.velocity.y * dt, p.z);
                if (rb.angularVelocity != 0) rb.transform.Rotate(0, 0, rb.angularVelocity * dt);
            }

            List<Collider2D> all = new List<Collider2D>();
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
                if (c.enabled && c.gameObject.activeInHierarchy) all.Add(c);
            var now = new Dictionary<(Collider2D, Collider2D), Vector2>();
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count; j++)
                {
                    Collider2D a = all[i], b = all[j];
                    Rigidbody2D ra = a.attachedRigidbody, rbb = b.attachedRigidbody;
                    if (ra == rbb || (a.IsEdge && b.IsEdge)) continue; // same body, both static, or edge with edge
                    bool dynamic = (ra != null && !ra.isKinematic) || (rbb != null && !rbb.isKinematic);
                    if (!dynamic && !a.isTrigger && !b.isTrigger) continue;
                    Vector2 point;
                    if (Overlap(a, b, out point)) now[Key(a, b)] = point;
                }

            // Only Enter2D and Exit2D messages are sent; Unity also sends the Stay2D messages on
            // every step while two colliders keep touching, and none are sent here.
            foreach (var kv in now)
                if (!touching.Contains(kv.Key)) Tell(kv.Key.Item1, kv.Key.Item2, kv.Value, "Enter2D");
            foreach (var k in touching)
                if (!now.ContainsKey(k) && k.Item1 != null && k.Item2 != null) Tell(k.Item1, k.Item2, Vector2.zero, "Exit2D");
            touching = new HashSet<(Collider2D, Collider2D)>(now.Keys);
        }

        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) { return a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a); }

        static void Tell(Collider2D a, Collider2D b, Vector2 point, string what)
        {
            if (a.isTrigger || b.isTrigger)
            {
                a.gameObject.SendMessage("OnTrigger" + what, b, SendMessageOptions.DontRequireReceiver);
                b.gameObject.SendMessage("OnTrigger" + what, a, SendMessageOptions.DontRequireReceiver);
                return;
            }
            a.gameObject.SendMessage("OnCollision" + what, Collision(a, b, point), SendMessageOptions.DontRequireReceiver);
            b.gameObject.SendMessage("OnCollision" + what, Collision(b, a, point), SendMessageOptions.DontRequireReceiver);
        }

        static Collision2D Collision(Collider2D self, Collider2D other, Vector2 point)
        {
            // The normal is taken from the other collider's bounds center toward this one's, not
            // from the real contact geometry as in Unity, and it is zero when the two centers
            // coincide.
            Vector2 n = ((Vector2)self.bounds.center - (Vector2)other.bounds.center).normalized;
            return new Collision2D {
                collider = other, rigidbody = other.attachedRigidbody,
                contacts = new[] { new ContactPoint2D { point = point, normal = n, collider = other, otherCollider = self } } };
        }

        // Boxes and circles by their world bounds; an edge chain by its segments against the other's bounds.
        static bool Overlap(Collider2D a, Collider2D b, out Vector2 point)
        {
            // Because circles and rotated boxes are tested as their axis-aligned bounds, contacts
            // can begin here before the shapes really touch, which Unity's exact shape tests would
            // not report.
            if (a.IsEdge) { Collider2D t = a; a = b; b = t; }
            Bounds ba = a.bounds;
            point = Vector2.zero;
            if (!b.IsEdge)
            {
                Bounds bb = b.bounds;
                if (!ba.Intersects(bb)) return false;
                Vector3 lo = Vector3.Max(ba.min, bb.min), hi = Vector3.Min(ba.max, bb.max);
                point = (lo + hi) / 2f;
                return true;
            }
            Vector2[] pts = b.WorldPoints();
            for (int i = 0; i + 1 < pts.Length; i++)
                if (SegmentHitsBox(pts[i], pts[i + 1], ba, out point)) return true;
            return false;
        }

        // Clips the segment p0-p1 to the box (slab method); point = middle of the clipped part.
        static bool SegmentHitsBox(Vector2 p0, Vector2 p1, Bounds box, out Vector2 point)
        {
            float t0 = 0, t1 = 1;
            Vector2 d = p1 - p0, lo = box.min, hi = box.max;
            point = Vector2.zero;
            for (int k = 0; k < 2; k++)
            {
                if (Math.Abs(d[k]) < 1e-9f) { if (p0[k] < lo[k] || p0[k] > hi[k]) return false; continue; }
                float ta = (lo[k] - p0[k]) / d[k], tb = (hi[k] - p0[k]) / d[k];
                if (ta > tb) { float t = ta; ta = tb; tb = t; }
                t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
                if (t0 > t1) return false;
            }
            point = p0 + d * ((t0 + t1) / 2f);
            return true;
        }
    }

    /// <summary>
    /// The 3D colliders are never looked at by the physics step here, so they give no trigger or
    /// collision messages.
    /// </summary>
    public class Collider : Component
    {
        bool mEnabled = true;
        public bool enabled { get { return mEnabled; } set { mEnabled = value; } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
}
