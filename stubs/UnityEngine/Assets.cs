// Stands in for Unity's engine: PlayerPrefs (a JSON file in the data folder), Resources, TextAsset, AssetBundle (a zip archive) and Caching.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string FilePath { get { return Path.Combine(Host.DataFolder, "PlayerPrefs.json"); } }

        // { "ints": {..}, "floats": {..}, "strings": {..} }, read on first use.
        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return prefs;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FilePath)))
                    foreach (JsonProperty group in doc.RootElement.EnumerateObject())
                        foreach (JsonProperty p in group.Value.EnumerateObject())
                            prefs[p.Name] = group.Name == "ints" ? p.Value.GetInt32() : group.Name == "floats" ? (object)p.Value.GetSingle() : p.Value.GetString();
                return prefs;
            }
        }

        /// <summary>
        /// Only this call writes the file; Unity also writes its prefs to disk by itself when the
        /// application quits, so changes not saved here are lost on exit.
        /// </summary>
        public static void Save()
        {
            var doc = new Dictionary<string, SortedDictionary<string, object>>
            {
                { "ints", new SortedDictionary<string, object>() }, { "floats", new SortedDictionary<string, object>() }, { "strings", new SortedDictionary<string, object>() }
            };
            foreach (var kv in Prefs) doc[kv.Value is int ? "ints" : kv.Value is float ? "floats" : "strings"][kv.Key] = kv.Value;
            Directory.CreateDirectory(Host.DataFolder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }

        public static int GetInt(string key, int defaultValue = 0) { object v; return Prefs.TryGetValue(key, out v) && v is int ? (int)v : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { object v; return Prefs.TryGetValue(key, out v) && v is float ? (float)v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { object v; return Prefs.TryGetValue(key, out v) && v is string ? (string)v : defaultValue; }
        public static void SetInt(string key, int value) { Prefs[key] = value; }
        public static void SetFloat(string key, float value) { Prefs[key] = value; }
        public static void SetString(string key, string value) { Prefs[key] = value ?? ""; }
        public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
        public static void DeleteKey(string key) { Prefs.Remove(key); }
        public static void DeleteAll() { Prefs.Clear(); }
        internal static void Reset() { prefs = null; }
    }

    public class TextAsset : Object
    {
        byte[] m_bytes = new byte[0];
        public TextAsset() { }
        internal TextAsset(string name, byte[] bytes) { this.name = name; m_bytes = bytes; }
        public byte[] bytes { get { return m_bytes; } }
        public string text
        {
            get
            {
                int bom = m_bytes.Length >= 3 && m_bytes[0] == 0xEF && m_bytes[1] == 0xBB && m_bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_bytes, bom, m_bytes.Length - bom);
            }
        }
        public override string ToString() { return text; }

        // A file made an asset: images as Texture2D, anything as TextAsset; null if it can't be the wanted type.
        internal static Object Make(string name, string extension, byte[] bytes, Type wanted)
        {
            string ext = extension.ToLowerInvariant();
            if ((ext == ".png" || ext == ".jpg" || ext == ".jpeg") && wanted.IsAssignableFrom(typeof(Texture2D)))
            {
                var t = new Texture2D(2, 2);
                t.LoadImage(bytes);
                t.name = name;
                return t;
            }
            return wanted.IsAssignableFrom(typeof(TextAsset)) ? new TextAsset(name, bytes) : null;
        }
    }

    // Reads <Host.ResourcesFolder>/<path>.<ext>; the same asset object each time.
    public sealed class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset;
            string key = path + "|" + systemTypeInstance.FullName;
            if (cache.TryGetValue(key, out asset) && asset) return asset;
            string dir = Path.Combine(Host.ResourcesFolder, Path.GetDirectoryName(path) ?? ""), name = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir, name + ".*");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file);
                if (Path.GetFileNameWithoutExtension(file) != name || ext == ".cs" || ext == ".meta") continue;
                asset = TextAsset.Make(name, ext, File.ReadAllBytes(file), systemTypeInstance);
                if (asset != null) return cache[key] = asset;
            }
            return null;
        }
        internal static void Reset() { cache.Clear(); }
    }

    // A zip archive: each entry <assetName>.<ext> is an asset; the first entry is the main asset.
    public sealed class AssetBundle : Object
    {
        readonly List<string> order = new List<string>();
        readonly Dictionary<string, KeyValuePair<string, byte[]>> entries = new Dictionary<string, KeyValuePair<string, byte[]>>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        internal AssetBundle(byte[] archive)
        {
            using (var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    if (e.Name == "") continue;
                    string asset = Path.GetFileNameWithoutExtension(e.Name);
                    var data = new MemoryStream();
                    using (Stream s = e.Open()) s.CopyTo(data);
                    if (!entries.ContainsKey(asset)) order.Add(asset);
                    entries[asset] = new KeyValuePair<string, byte[]>(Path.GetExtension(e.Name), data.ToArray());
                }
        }
        public static AssetBundle CreateFromMemoryImmediate(byte[] binary) { return new AssetBundle(binary); }

        public Object mainAsset { get { return order.Count > 0 ? Load(order[0]) : null; } }
        public bool Contains(string name) { return entries.ContainsKey(name); }
        public Object Load(string name) { return Load(name, typeof(Object)); }
        public Object Load(string name, Type type)
        {
            KeyValuePair<string, byte[]> entry;
            if (!entries.TryGetValue(name, out entry)) return null;
            Object asset;
            if (loaded.TryGetValue(name, out asset) && type.IsInstanceOfType(asset)) return asset;
            asset = TextAsset.Make(name, entry.Key, entry.Value, type);
            if (asset != null) loaded[name] = asset;
            return asset;
        }
        public Object[] LoadAll() { return LoadAll(typeof(Object)); }
        public Object[] LoadAll(Type type)
        {
            var all = new List<Object>();
            foreach (string name in order) { Object a = Load(name, type); if (a != null) all.Add(a); }
            return all.ToArray();
        }
        // unloadAllLoadedObjects: the assets taken from it are destroyed too.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object a in loaded.Values) Object.DestroyImmediate(a);
            entries.Clear(); order.Clear(); loaded.Clear();
            destroyed = true;
        }
    }

    // WWW.LoadFromCacheOrDownload keeps downloads in <Host.DataFolder>/Cache.
    public sealed class Caching
    {
        /// <summary>
        /// Unity exposes this limit as a public property a program can set; here it is a fixed
        /// private 4 GiB (4 &lt;&lt; 30 bytes) that spaceFree subtracts from.
        /// </summary>
        const long maximumAvailableDiskSpace = 4L << 30;
        internal static string Folder { get { return Path.Combine(Host.DataFolder, "Cache"); } }
        public static long spaceOccupied
        {
            get
            {
                long n = 0;
                if (Directory.Exists(Folder)) foreach (string f in Directory.GetFiles(Folder)) n += new FileInfo(f).Length;
                return n;
            }
        }
        public static long spaceFree { get { return maximumAvailableDiskSpace - spaceOccupied; } }
    }
}
