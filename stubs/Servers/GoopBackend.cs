// Stands in for the Goop backend: sessions, ping, events, title settings, blobs, player records, platform ids, leaderboards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public partial class Server
    {
        public const string GoopKey = "hwgoopkey";
        public const string GoopPrivateKey = "hwgoopsecret";
        public const string GoopEnvironment = "local";

        class Session
        {
            public string Sku;
            public string PlayerId;
        }

        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, string> player_ids = new Dictionary<string, string>();          // "<sku>/<platform uid>" -> player id
        readonly Dictionary<string, List<JObject>> events = new Dictionary<string, List<JObject>>(); // event schema id -> posted events
        readonly List<JObject> blobs = new List<JObject>();
        readonly Dictionary<string, JObject> player_records = new Dictionary<string, JObject>();     // player id -> record fields
        readonly Dictionary<string, Dictionary<string, long>> scores = new Dictionary<string, Dictionary<string, long>>(); // "<sku>/<mode_track_id>" -> player id -> best ms

        public IReadOnlyList<JObject> Events(string schema_id)
        {
            lock (events)
            {
                return events.ContainsKey(schema_id) ? events[schema_id].ToList() : new List<JObject>();
            }
        }

        // as GoopRequest.sign_request: HMAC-MD5 keyed by "<url>___<METHOD>___<key>___<private>", over the body (POST) or the url
        public static string Sign(string url, string method, byte[] body, string key, string private_key)
        {
            byte[] data = body != null && body.Length > 0 && (method == "POST" || method == "PUT") ? body : Encoding.ASCII.GetBytes(url);
            using (var hmac = new HMACMD5(Encoding.ASCII.GetBytes(url + "___" + method + "___" + key + "___" + private_key)))
            {
                return Convert.ToHexString(hmac.ComputeHash(data)).ToLowerInvariant();
            }
        }

        // the client signs its url without the trailing goop_signature and goop_key parameters
        static bool SignatureOk(HttpListenerRequest req, byte[] body)
        {
            string raw = req.RawUrl;
            int at = raw.IndexOf("goop_signature=");
            Dictionary<string, string> query = Query(raw);
            return at > 0 && query.GetValueOrDefault("goop_key") == GoopKey &&
                   query["goop_signature"] == Sign("http://" + req.Headers["Host"] + raw.Substring(0, at - 1), req.HttpMethod, body, GoopKey, GoopPrivateKey);
        }

        JObject Goop(string method, string[] path, Dictionary<string, string> query, JObject body)
        {
            if (method == "POST" && path.Length == 1 && path[0] == "sessions")
            {
                return CreateSession(body);
            }
            if (method == "POST" && path.Length == 3 && path[0] == "sessions" && path[2] == "ping")
            {
                return sessions.ContainsKey(path[1]) ? Ok() : Fail("Session not found");
            }
            if (path.Length < 3 || path[0] != "skus" || path.Length > 4)
            {
                return null;
            }
            string sku = path[1];
            string id = path.Length == 4 ? path[3] : null;
            switch (method + " " + path[2] + (id != null ? "/" : ""))
            {
                case "POST events":
                    return PostEvent(sku, body);
                case "GET settings":
                    return Ok(new JObject { ["TitleSettings"] = new JObject { ["title_settings_map"] = TitleSettings() } });
                case "GET blobs":
                    return ListBlobs(sku, query);
                case "GET blobs/":
                    JObject blob = blobs.FirstOrDefault(b => (string)b["blob_id"] == id);
                    return blob != null ? Ok(new JObject { ["Blob"] = blob }) : Fail("Not Found");
                case "GET players/":
                    return PlayerRecord(id, query.GetValueOrDefault("field_name"));
                case "GET playerplatformid/":
                    return player_ids.ContainsKey(sku + "/" + id) ? Ok(new JObject { ["PlayerID"] = player_ids[sku + "/" + id] }) : Fail("Not Found");
                case "GET leaderboards/":
                    return Leaderboard(sku, id, query);
            }
            return null;
        }

        JObject CreateSession(JObject body)
        {
            string key = (string)body["project_sku_id"] + "/" + (string)body["player_platform_uid"];
            if (!player_ids.ContainsKey(key))
            {
                player_ids[key] = Guid.NewGuid().ToString("N");
            }
            string session_id = GoopEnvironment + "-" + Guid.NewGuid().ToString("N");
            sessions[session_id] = new Session { Sku = (string)body["project_sku_id"], PlayerId = player_ids[key] };
            return Ok(new JObject { ["SessionID"] = session_id, ["PlayerID"] = player_ids[key] });
        }

        // every event is kept under its schema id; blobs, player records and race results are also kept where the reads find them
        JObject PostEvent(string sku, JObject body)
        {
            string session_id = (string)body["session_id"] ?? "";
            if (!sessions.ContainsKey(session_id))
            {
                return Fail("Session not found");
            }
            string schema_id = (string)body["event_schema_id"] ?? "";
            lock (events)
            {
                if (!events.ContainsKey(schema_id))
                {
                    events[schema_id] = new List<JObject>();
                }
                events[schema_id].Add(body);
            }

            string player_id = sessions[session_id].PlayerId;
            JObject payload = body["payload"] as JObject ?? new JObject();
            if (payload["blob"] is JObject blob)
            {
                blob["blob_id"] = Guid.NewGuid().ToString("N");
                blob["player_id"] = player_id;
                blob["sku"] = sku;
                blobs.Add(blob);
            }
            else if (payload["player_save_data"] != null)
            {
                if (!player_records.ContainsKey(player_id))
                {
                    player_records[player_id] = new JObject();
                }
                player_records[player_id].Merge(payload);
            }
            else if (payload["mode_track_id"] != null && (bool?)payload["completed"] == true)
            {
                string board = sku + "/" + (string)payload["mode_track_id"];
                if (!scores.ContainsKey(board))
                {
                    scores[board] = new Dictionary<string, long>();
                }
                long time = (long)payload["level_time"];
                if (!scores[board].ContainsKey(player_id) || time < scores[board][player_id])
                {
                    scores[board][player_id] = time;
                }
            }
            return Ok();
        }

        // title_settings.json beside the program; "{server}" in a value becomes this server's url
        JObject TitleSettings()
        {
            string text = File.ReadAllText(Path.Combine(folder, "title_settings.json"));
            return JObject.Parse(text.Replace("{server}", Url));
        }

        JObject ListBlobs(string sku, Dictionary<string, string> query)
        {
            string index = query.GetValueOrDefault("blob_index", "");
            int count = int.Parse(query.GetValueOrDefault("count", "10"));
            IEnumerable<JObject> found = blobs.Where(b => (string)b["sku"] == sku && b["blob_indexes"].Any(i => (string)i["index"] == index));
            if (query.GetValueOrDefault("reverse", "").ToLower() == "true")
            {
                found = found.Reverse();
            }
            var list = new JArray(found.Take(count).Select(b => new JObject { ["blob_id"] = b["blob_id"], ["blob_name"] = b["blob_name"], ["player_id"] = b["player_id"] }));
            return Ok(new JObject { ["Blobs"] = list });
        }

        JObject PlayerRecord(string player_id, string field)
        {
            if (!player_records.ContainsKey(player_id))
            {
                return Ok(new JObject { ["Message"] = "Not Found" });
            }
            JObject record = player_records[player_id];
            if (field != null)
            {
                record = record[field] != null ? new JObject { [field] = record[field] } : new JObject();
            }
            return Ok(new JObject { ["PlayerRecord"] = record });
        }

        // goop.leaderboard.<sku>.schema.<id>.environment.<env>.per_value.<mode_track_id>: best times, fastest first
        JObject Leaderboard(string sku, string name, Dictionary<string, string> query)
        {
            int at = name.IndexOf(".per_value.");
            string board = sku + "/" + (at >= 0 ? name.Substring(at + ".per_value.".Length) : "");
            int index = int.Parse(query.GetValueOrDefault("index", "0"));
            int count = int.Parse(query.GetValueOrDefault("count", "10"));
            var entries = new JArray();
            if (scores.ContainsKey(board))
            {
                foreach (KeyValuePair<string, long> score in scores[board].OrderBy(s => s.Value).Skip(index).Take(count))
                {
                    entries.Add(new JArray(index + entries.Count + 1, score.Key, score.Value));
                }
            }
            return Ok(new JObject { ["count-received"] = entries.Count, ["entries"] = entries });
        }
    }
}
