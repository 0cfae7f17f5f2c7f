// Stands in for Unity's engine: renderers, meshes, materials, shaders, textures, sprites and text meshes (data holders).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FullScreenMovieControlMode { Full, Minimal, CancelOnInput, Hidden }

    public class Renderer : Component
    {
        bool mEnabled = true, mInstanced;
        Material mShared;
        public bool enabled { get { return mEnabled; } set { mEnabled = value; } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get { return mShared; } set { mShared = value; mInstanced = false; } }
        // As in Unity, reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (!mInstanced) { mShared = mShared != null ? new Material(mShared) : new Material((Shader)null); mInstanced = true; }
                return mShared;
            }
            set { mShared = value; mInstanced = true; }
        }
        // World bounds of what this renderer draws (rotation ignored).
        public Bounds bounds
        {
            get
            {
                Bounds b = LocalBounds();
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
        internal virtual Bounds LocalBounds() { return new Bounds(Vector3.zero, Vector3.zero); }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            TextMesh t = GetComponent<TextMesh>();
            if (t != null) return t.LocalBounds();
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds() { return sprite != null ? sprite.bounds : base.LocalBounds(); }
    }

    public class LineRenderer : Renderer
    {
        public Vector3[] positions = new Vector3[0];
        public void SetVertexCount(int count) { Array.Resize(ref positions, count); }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh()); } set { sharedMesh = value; } }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        /// <summary>
        /// Unlike Unity, assigning vertices does not update this; it changes only when
        /// RecalculateBounds is called.
        /// </summary>
        public Bounds bounds;
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name gets a new, empty shader here, so this never returns null, whereas Unity
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!found.TryGetValue(name, out s)) { s = new Shader(); s.name = name; found[name] = s; }
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; props = new Dictionary<string, object>(source.props); }
        /// <summary>
        /// The text only becomes the name of a new shader; nothing is compiled, as Unity would
        /// compile it.
        /// </summary>
        public Material(string contents) { shader = new Shader(); shader.name = contents; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        T Get<T>(string key, T def) { object o; return props.TryGetValue(key, out o) ? (T)o : def; }
        public void SetColor(string key, Color c) { props[key] = c; }
        public Color GetColor(string key) { return Get(key, Color.white); }
        public void SetFloat(string key, float f) { props[key] = f; }
        public void SetTexture(string key, Texture t) { props[key] = t; }
        public Texture GetTexture(string key) { return Get<Texture>(key, null); }
        /// <summary>
        /// Always reports success, and nothing is set up for drawing.
        /// </summary>
        public bool SetPass(int pass) { return true; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        // Takes the image's size from a PNG header (IHDR); pixels are not kept.
        public bool LoadImage(byte[] data)
        {
            // Only PNG data is accepted; Unity also loads JPG, which returns false here.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
        // Shelf-packs the textures left to right, bottom to top; returns each one's UV rect in this atlas.
        public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
        {
            Rect[] px = new Rect[textures.Length];
            int x = 0, y = 0, row = 0, w = 1, h = 1;
            for (int i = 0; i < textures.Length; i++)
            {
                int tw = textures[i].width, th = textures[i].height;
                if (x > 0 && x + tw > maximumAtlasSize) { x = 0; y += row + padding; row = 0; }
                px[i] = new Rect(x, y, tw, th);
                x += tw + padding; row = Math.Max(row, th);
                w = Math.Max(w, x - padding); h = Math.Max(h, y + row);
            }
            width = Math.Min(Mathf.NextPowerOfTwo(w), maximumAtlasSize);
            height = Math.Min(Mathf.NextPowerOfTwo(h), maximumAtlasSize);
            // Unity scales textures down so they fit maximumAtlasSize; here they keep their size,
            // and when the packed content is larger than the atlas, the UVs are divided by the
            // content size instead. For example, content 300 wide with a 256 limit gives width 256
            // and UVs measured against 300.
            float sx = Math.Max(w, width), sy = Math.Max(h, height);
            Rect[] uv = new Rect[px.Length];
            for (int i = 0; i < px.Length; i++) uv[i] = new Rect(px[i].x / sx, px[i].y / sy, px[i].width / sx, px[i].height / sy);
            return uv;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            Sprite s = new Sprite();
            s.texture = texture; s.rect = rect; s.pixelsPerUnit = pixelsPerUnit;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            if (texture != null) s.name = texture.name;
            return s;
        }
        public Bounds bounds
        {
            get
            {
                Vector3 size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                Vector3 c = new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0);
                return new Bounds(c, size);
            }
        }
    }

    public class Font : Object
    {
        public Material material { get; set; }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        // Size estimate: a line is fontSize/10 * characterSize units high, a character half as wide.
        internal Bounds LocalBounds()
        {
            string[] lines = Regex.Replace(text ?? "", "<.*?>", "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float lh = (fontSize > 0 ? fontSize : 16) / 10f * characterSize;
            float w = longest * lh * 0.5f, h = lines.Length * lh;
            int col = (int)anchor % 3, row = (int)anchor / 3;
            return new Bounds(new Vector3(w / 2f - col * w / 2f, -h / 2f + row * h / 2f, 0), new Vector3(w, h, 0));
        }
    }

    public class GUIText : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public int fontSize { get; set; }
    }

    public class ParticleSystem : Component
    {
        public bool enableEmission { get; set; } = true;
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Clear() { particleCount = 0; }
        /// <summary>
        /// No particles are simulated here: the count only grows with each Emit until Clear, while
        /// in Unity particles die and the count drops.
        /// </summary>
        public void Emit(int count) { particleCount += count; }
    }

    // Plays no motion; the clip's events reach the object's scripts at their times.
    public class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool Play() { Stop(); isPlaying = true; Events((b, e) => b.Invoke(e.functionName, e.time)); return true; }
        public void Stop() { isPlaying = false; Events((b, e) => b.CancelInvoke(e.functionName)); }
        /// <summary>
        /// Does nothing here, unlike Unity, which sets the playing animations back to their start.
        /// </summary>
        public void Rewind() { }
        void Events(Action<MonoBehaviour, AnimationEvent> act)
        {
            if (clip != null) foreach (AnimationEvent e in clip.events) foreach (MonoBehaviour b in GetComponents<MonoBehaviour>()) act(b, e);
        }
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events = new AnimationEvent[0];
        public void AddEvent(AnimationEvent e) { Array.Resize(ref events, events.Length + 1); events[events.Length - 1] = e; }
    }

    public class AnimationEvent { public float time; public string functionName; }

    public static class Handheld
    {
        /// <summary>
        /// Returns at once and shows nothing, while Unity plays the movie and blocks until it ends.
        /// </summary>
        public static void PlayFullScreenMovie(string path, Color bgColor, FullScreenMovieControlMode controlMode) { }
    }

    // Immediate-mode drawing: nothing is drawn.
    public static class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Color(Color c) { }
    }
}
