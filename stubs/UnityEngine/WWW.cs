// Stands in for Unity's engine: WWW (file:// and http(s):// on a background task, polled by isDone) and WWWForm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public sealed class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        static readonly List<Task> inflight = new List<Task>();
        readonly Task task;
        byte[] m_bytes;
        string m_error;
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        AssetBundle m_bundle;
        bool bundleTried;

        public WWW(string url) : this(url, null, null, null) { }
        public WWW(string url, byte[] postData) : this(url, postData, null, null) { }
        public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url, postData, headers, null) { }
        public WWW(string url, WWWForm form) : this(url, form.data, form.headers, null) { }
        WWW(string url, byte[] postData, Dictionary<string, string> headers, string cacheFile, uint crc = 0)
        {
            this.url = url;
            task = Task.Run(() => Fetch(postData, headers, cacheFile, crc));
            lock (inflight) inflight.Add(task);
        }

        // A download kept in the cache under (url, version); a crc other than 0 is checked against the cached copy (downloaded again if it differs).
        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc = 0)
        {
            string key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url)));
            return new WWW(url, null, null, Path.Combine(Caching.Folder, key + "_" + version), crc);
        }

        static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
            }
            return ~c;
        }

        async Task Fetch(byte[] postData, Dictionary<string, string> headers, string cacheFile, uint crc)
        {
            try
            {
                if (cacheFile != null && File.Exists(cacheFile))
                {
                    m_bytes = File.ReadAllBytes(cacheFile);
                    if (crc == 0 || Crc32(m_bytes) == crc) return;
                }
                var uri = new Uri(url);
                if (uri.IsFile) m_bytes = File.ReadAllBytes(uri.LocalPath);
                else
                {
                    using (var req = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, uri))
                    {
                        if (postData != null)
                        {
                            req.Content = new ByteArrayContent(postData);
                            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                        }
                        if (headers != null)
                            foreach (var h in headers)
                                if (req.Content != null && h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                                else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        using (HttpResponseMessage resp = await client.SendAsync(req))
                        {
                            m_bytes = await resp.Content.ReadAsByteArrayAsync();
                            m_headers["STATUS"] = "HTTP/" + resp.Version + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                            foreach (var h in resp.Headers.Concat(resp.Content.Headers)) m_headers[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                            if (!resp.IsSuccessStatusCode) m_error = (int)resp.StatusCode + " " + resp.ReasonPhrase;
                        }
                    }
                }
                if (cacheFile != null && m_error == null)
                {
                    Directory.CreateDirectory(Caching.Folder);
                    File.WriteAllBytes(cacheFile, m_bytes);
                }
            }
            catch (Exception e) { m_error = (e.InnerException ?? e).Message; }
        }

        public string url { get; private set; }
        public bool isDone { get { return task.IsCompleted; } }
        /// <summary>
        /// Jumps from 0 to 1 only when the task finishes, unlike Unity, which reports partial
        /// progress during a download.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
        public string error { get { return isDone ? m_error : null; } }
        public byte[] bytes { get { return isDone && m_bytes != null ? m_bytes : new byte[0]; } }
        public string text
        {
            get
            {
                byte[] b = bytes;
                int bom = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, bom, b.Length - bom);
            }
        }
        public Texture2D texture { get { var t = new Texture2D(2, 2); t.LoadImage(bytes); return t; } }
        public AssetBundle assetBundle
        {
            get
            {
                if (!bundleTried && isDone && m_error == null)
                {
                    bundleTried = true;
                    try { m_bundle = new AssetBundle(m_bytes); }
                    catch (Exception) { Debug.LogError("The AssetBundle '" + url + "' can't be loaded because it is not a valid archive."); }
                }
                return m_bundle;
            }
        }
        public Dictionary<string, string> responseHeaders { get { return isDone ? m_headers : new Dictionary<string, string>(); } }
        /// <summary>
        /// Empty in this stub, so the background task keeps running. In Unity, Dispose stops a
        /// download still in progress and frees its data.
        /// </summary>
        public void Dispose() { }

        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }

        // The frame loop lets requests in flight finish for up to a frame's time before it resumes coroutines.
        internal static void WaitPending(float seconds)
        {
            Task[] tasks;
            lock (inflight) { inflight.RemoveAll(t => t.IsCompleted); tasks = inflight.ToArray(); }
            if (tasks.Length > 0) Task.WaitAll(tasks, TimeSpan.FromSeconds(Math.Max(seconds, 0.001f)));
        }
    }

    public sealed class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value)); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
        public byte[] data { get { return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => WWW.EscapeURL(f.Key) + "=" + WWW.EscapeURL(f.Value)))); } }
        public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; } }
    }
}
