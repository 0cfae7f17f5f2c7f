// Stands in for Unity's engine: Camera (orthographic maths, unrotated), RaycastHit, audio (data holders) and GUI (OnGUI state the host reads).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float mAspect = -1;
        /// <summary>
        /// Takes the first object tagged MainCamera, whether or not its Camera is enabled, and
        /// gives null if that object has no Camera; Unity looks only at enabled cameras with the
        /// tag.
        /// </summary>
        public static Camera main { get { GameObject o = GameObject.FindWithTag("MainCamera"); return o != null ? o.GetComponent<Camera>() : null; } }
        /// <summary>
        /// A new Unity camera is perspective by default; the projections below treat every camera
        /// as orthographic and unrotated, whatever this flag says.
        /// </summary>
        public bool orthographic { get; set; } = true; // all of this 2D game's cameras are
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public Rect pixelRect { get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); } }
        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }
        public float aspect { get { return mAspect > 0 ? mAspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; } set { mAspect = value; } }

        // Viewport (0..1 across the view, z = distance in front of the camera) <-> world.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            float h = 2f * orthographicSize, w = h * aspect;
            return new Vector3((p.x - c.x) / w + 0.5f, (p.y - c.y) / h + 0.5f, p.z - c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 c = transform.position;
            float h = 2f * orthographicSize, w = h * aspect;
            return new Vector3(c.x + (v.x - 0.5f) * w, c.y + (v.y - 0.5f) * h, c.z + v.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = pixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) { return ViewportToScreenPoint(WorldToViewportPoint(p)); }
        public Vector3 ScreenToWorldPoint(Vector3 s) { return ViewportToWorldPoint(ScreenToViewportPoint(s)); }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip c = new AudioClip();
            c.name = name; c.samples = lengthSamples; c.channels = channels; c.frequency = frequency;
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        bool mPlaying;
        float mStart;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        /// <summary>
        /// Worked out from scaled Time.time against the clip length, ignoring pitch; Unity reports
        /// whether the sound is actually still playing.
        /// </summary>
        public bool isPlaying { get { return mPlaying && clip != null && (loop || Time.time - mStart < clip.length); } }
        public void Play() { mPlaying = true; mStart = Time.time; }
        public void Stop() { mPlaying = false; }
        /// <summary>
        /// Both overloads do nothing here, where Unity plays the clip once alongside whatever the
        /// source is playing.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        // As in Unity: a temporary object playing the clip, removed when it ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            GameObject o = new GameObject("One shot audio");
            o.transform.position = position;
            AudioSource s = o.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.Play();
            Object.Destroy(o, clip != null ? clip.length : 0f);
        }
    }

    // OnGUI controls. GUI.Drawn lists the controls drawn in the current frame;
    // the host presses a button or flips a toggle by its text with GUI.HostClick.
    public static class GUI
    {
        static readonly List<string> drawn = new List<string>();
        static readonly List<string> pending = new List<string>();
        static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        static int frame = -1;
        public static List<string> Drawn { get { if (Time.frameCount != frame) { frame = Time.frameCount; drawn.Clear(); } return drawn; } }

        public static void HostClick(string text) { pending.Add(text); }
        static void Note(string s) { Drawn.Add(s); }
        static bool Take(string text) { return pending.Remove(text); }
        public static bool Button(Rect r, string text) { Note("button: " + text); return Take(text); }
        public static bool Toggle(Rect r, bool value, string text)
        {
            if (Take(text)) value = !value;
            Note("toggle: " + text + " = " + (value ? "on" : "off"));
            return value;
        }
        // the host types text into the n-th text field (from 1, in drawing order) with GUI.HostType
        public static void HostType(int n, string text) { typed[n] = text; }
        public static string TextField(Rect r, string text)
        {
            int n = Drawn.FindAll(d => d.StartsWith("field: ")).Count + 1;
            if (typed.Remove(n, out string t)) text = t;
            Note("field: " + text);
            return text;
        }
        public static float HorizontalSlider(Rect r, float value, float left, float right) { Note("slider: " + value); return value; }
        // noted with the image's name and its centre in screen points (y up, as Input.mousePosition)
        public static void DrawTexture(Rect r, Texture image) { Note("image: " + image.name + " " + r.center.x.ToString("0") + " " + (Screen.height - r.center.y).ToString("0")); }
    }
}
