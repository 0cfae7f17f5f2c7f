// Stands in for the game's servers on 127.0.0.1: the HTTP listener and the content server (files, asset bundles).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    // Goop at the root paths (/sessions, /skus/...), Calvirel at /calvirel/api/<route>, content at /content/<file>.
    public partial class Server
    {
        public const int DefaultPort = 8642;

        readonly string folder;
        HttpListener listener;
        Thread thread;

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        // folder holds title_settings.json and content/ (default: beside the program); port 0 picks a free one
        public Server(int port = DefaultPort, string folder = null)
        {
            Port = port != 0 ? port : FreePort();
            this.folder = folder ?? AppContext.BaseDirectory;
        }

        public Server Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            thread = new Thread(Loop) { IsBackground = true, Name = "Servers" };
            thread.Start();
            return this;
        }

        public void Stop()
        {
            listener.Close();
            thread.Join();
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // one request at a time, so the stores need no locks
        void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Servers: " + ctx.Request.RawUrl + ": " + e);
                    try { Reply(ctx, 500, Fail(e.Message)); } catch (Exception) { }
                }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            byte[] body;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            string[] path = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Console.WriteLine("Servers: " + req.HttpMethod + " " + req.Url.AbsolutePath);

            if (path[0] == "content")
            {
                Content(ctx, string.Join("/", path.Skip(1)));
            }
            else if (path[0] == "calvirel" && path.Length > 2 && path[1] == "api")
            {
                Reply(ctx, 200, Calvirel(string.Join("/", path.Skip(2)), req.Headers["Authorization"], Parse(body)));
            }
            else if (!SignatureOk(req, body))
            {
                Reply(ctx, 401, Fail("Invalid signature"));
            }
            else
            {
                JObject answer = Goop(req.HttpMethod, path, Query(req.RawUrl), Parse(body));
                Reply(ctx, answer != null ? 200 : 404, answer ?? Fail("Not Found"));
            }
        }

        // content server: a file, or an asset bundle made on request as a zip of the folder of that name
        void Content(HttpListenerContext ctx, string name)
        {
            string path = Path.Combine(folder, "content", name);
            if (File.Exists(path))
            {
                Reply(ctx, 200, File.ReadAllBytes(path), "application/octet-stream");
            }
            else if (Directory.Exists(path) && name.EndsWith(".assetbundle"))
            {
                Reply(ctx, 200, Bundle(path), "application/zip");
            }
            else
            {
                Reply(ctx, 404, Encoding.UTF8.GetBytes("Not Found"), "text/plain");
            }
        }

        // entries <assetName>.<ext> in name order, stored, fixed dates: the same folder always gives the same bytes (and CRC)
        public static byte[] Bundle(string dir)
        {
            using (var ms = new MemoryStream())
            {
                // Unity's own asset bundles use Unity's bundle format and are not zip archives;
                // this stub serves a zip instead, with each file of the folder stored
                // uncompressed.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(dir).OrderBy(Path.GetFileName, StringComparer.Ordinal))
                    {
                        ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file), CompressionLevel.NoCompression);
                        entry.LastWriteTime = new DateTimeOffset(2015, 1, 1, 0, 0, 0, TimeSpan.Zero);
                        byte[] data = File.ReadAllBytes(file);
                        using (Stream s = entry.Open())
                        {
                            s.Write(data, 0, data.Length);
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        static JObject Parse(byte[] body)
        {
            return body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(body)) : new JObject();
        }

        static Dictionary<string, string> Query(string rawUrl)
        {
            var query = new Dictionary<string, string>();
            int q = rawUrl.IndexOf('?');
            if (q >= 0)
            {
                foreach (string pair in rawUrl.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0)
                    {
                        query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    }
                }
            }
            return query;
        }

        static JObject Ok(JObject fields = null)
        {
            var answer = new JObject { ["Success"] = true };
            if (fields != null)
            {
                answer.Merge(fields);
            }
            return answer;
        }

        static JObject Fail(string message)
        {
            return new JObject { ["Success"] = false, ["Message"] = message };
        }

        static void Reply(HttpListenerContext ctx, int status, JObject answer)
        {
            Reply(ctx, status, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), "application/json");
        }

        static void Reply(HttpListenerContext ctx, int status, byte[] data, string type)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
    }
}
