/*
 * Wraps a signed HTTP API for sessions, events, settings, blobs, player records, leaderboards and
 * push codes, built on Unity's WWW class. The Goop class holds the current session, which
 * create_session sets and close_session clears, and builds each request's path, query table or
 * JSON body. issue_get and issue_post_with_params pass these to GoopRequest.request. That method
 * counts the request in a static counter, signs the URL with an HMAC-MD5 and spawns a GameObject
 * whose coroutine performs the call. The coroutine decodes the JSON reply to a Hashtable and
 * passes it to the callback, or passes null on any failure. Most calls need a successful
 * create_session first; without a session they return at once, and those with a callback receive
 * null or false synchronously.
 */
namespace eltero
{
    using HTTP;

    using System;
    using System.Text;
    using System.Collections;
    using System.Security.Cryptography;

    using UnityEngine;

    /// <summary>
    /// Class that wraps the Goop api.
    /// </summary>
    public class Goop
    {
        /// <summary>
        /// Receives the new session id, or null when the call was refused, the request failed or
        /// the reply had no SessionID.
        /// </summary>
        public delegate void SessionResponseDelegate(string session_id);
        /// <summary>
        /// Receives true only when is_goop_success accepts the reply; false also covers a missing
        /// session.
        /// </summary>
        public delegate void EventResponseDelegate(bool ok);
        public delegate void PingResponseDelegate(bool ok);
        /// <summary>
        /// Receives the decoded JSON object, or null on refusal, transport error or a reply that
        /// does not decode to a Hashtable.
        /// </summary>
        public delegate void ResponseDelegate(Hashtable response);

        /// <summary>
        /// Base URL that every path passed to issue_get and issue_post is appended to.
        /// </summary>
        string m_endpoint;
        /// <summary>
        /// The public key is sent as goop_key on every request; together with the secret it forms
        /// the HMAC key in GoopRequest.sign_request.
        /// </summary>
        string m_api_key;
        string m_api_secret;
        string m_app_version;

        /// <summary>
        /// Null means there is no session; has_session, session_ok and set_ios_push_token all test
        /// it, and only create_session's reply handler and close_session write it.
        /// </summary>
        string m_session_id = null;
        /// <summary>
        /// Prefix of the session id before its first '-'; issue_get adds it as goop_environment,
        /// and leaderboard names embed it.
        /// </summary>
        string m_environment;
        string m_player_id;
        string m_player_platform_uid;
        string m_project_sku_id;

        /// <summary>
        /// Time.realtimeSinceStartup at the moment the session was accepted; ping_session reports
        /// the seconds elapsed since then.
        /// </summary>
        float m_session_start;

        /// <summary>
        /// Only stores its arguments; nothing is sent until create_session.
        /// </summary>
        public Goop(string endpoint, string public_key, string private_key, string app_version)
        {
            m_endpoint = endpoint;
            m_api_key = public_key;
            m_api_secret = private_key;
            m_app_version = app_version;
        }

        /// <summary>
        /// A fixed base URL that callers may pass as endpoint; the constructor does not fall back
        /// to it.
        /// </summary>
        public string default_endpoint
        {
            get { return "https://api.goop.io"; }
        }

        /// <summary>
        /// returns true if the Goop object is already trying to communicate with the Goop server
        /// then if should not attempt to send further messages.
        /// </summary>
        public bool busy
        {
            // Backed by a static counter shared by every Goop instance, so one instance's request
            // in flight makes all of them busy; it stays true while that request's callback runs.
            get { return GoopRequest.busy; }
        }

        public bool has_session
        {
            get { return m_session_id != null; }
        }

        public string session_id
        {
            get { return m_session_id; }
        }

        public string environment
        {
            get { return m_environment; }
        }

        public string player_id
        {
            get { return m_player_id; }
        }

        public string player_platform_uid
        {
            get { return m_player_platform_uid; }
        }

        public string project_sku_id
        {
            get { return m_project_sku_id; }
        }

        public string app_version
        {
            get { return m_app_version; }
        }

        public void create_session(string project_sku_id, string player_uid, string locale, SessionResponseDelegate session_response_delegate)
        {
            // Refusal is synchronous: the callback receives null before this method returns.
            if (busy)
            {
                Slog.LogWarning("Cannot create Goop session, Goop is busy.");
                if (session_response_delegate != null)
                {
                    session_response_delegate(null);
                }
                return;
            }

            // The old session is cleared before the request goes out, so has_session is false
            // until a reply arrives, and a failed reply leaves it cleared.
            close_session();

            Hashtable request_data = new Hashtable();
            request_data.Add("player_platform_uid", player_uid);
            request_data.Add("project_sku_id", project_sku_id);
            request_data.Add("project_sku_version", app_version);
            // Locale is optional; the key is left out of the body when it is null.
            if (locale != null)
            {
                request_data.Add("player_locale", locale);
            }

            issue_post("/sessions", request_data, delegate (Hashtable responseObj)
            {
                // Null covers both transport errors and replies that could not be decoded (see
                // GoopRequest.launch_request).
                if (responseObj == null)
                {
                    Slog.Log("No response from server");

                    if (session_response_delegate != null)
                    {
                        session_response_delegate(null);
                    }
                }
                else if (responseObj["SessionID"] != null)
                {
                    // Session fields are set only on success, from the reply's SessionID and
                    // PlayerID; for example an id "dev-42" yields the environment "dev".
                    m_project_sku_id = project_sku_id;
                    m_session_id = (string)responseObj["SessionID"];
                    m_player_id = (string)responseObj["PlayerID"];
                    m_player_platform_uid = player_uid;
                    m_environment = environment_from_session_id(m_session_id);

                    m_session_start = Time.realtimeSinceStartup;

                    Slog.Log("Valid player and session IDs found");
                    Slog.Log("Goop Environment: " + m_environment);

                    if (session_response_delegate != null)
                    {
                        session_response_delegate(m_session_id);
                    }
                }
                else
                {
                    Slog.Log("No valid session ID in hashtable");
                    if (session_response_delegate != null)
                    {
                        session_response_delegate(null);
                    }
                }
            });
        }

        /// <summary>
        /// clears the local session state unless busy (or forced).
        /// </summary>
        public void close_session(bool force = false)
        {
            // Inside a request callback busy is still true, because the counter is decremented
            // only after the callback returns, so a close from there needs force.
            if (busy && !force)
            {
                Slog.LogWarning("Goop: cannot close session, busy");
                return;
            }

            m_project_sku_id = null;
            m_session_id = null;
            m_player_id = null;
            m_player_platform_uid = null;
            m_environment = null;
        }

        public void ping_session(bool kill_session_on_fail)
        {
            // Without a session nothing is sent, and there is no callback to report it.
            if (!has_session)
            {
                return;
            }

            Hashtable request_data = new Hashtable();
            request_data.Add("project_sku_id", m_project_sku_id);
            request_data.Add("player_id", m_player_id);
            // Elapsed seconds as a float, serialised into the JSON body.
            request_data.Add("player_session_duration", Time.realtimeSinceStartup - m_session_start);
            request_data.Add("project_sku_version", app_version);
            request_data.Add("event_type", "json");

            string url = "/sessions/" + m_session_id + "/ping";
            // Only failure is acted on; a successful ping produces no callback or state change.
            issue_post(url, request_data, delegate(Hashtable responseObj)
            {
                if (!is_goop_success(responseObj))
                {
                    Slog.Log("Goop: session ping failed!");
                    if (kill_session_on_fail)
                    {
                        Slog.Log("Goop: killing session due to ping failure!");
                        // Force is required here because this runs inside the ping's own callback,
                        // where busy is still true and an unforced close would be refused.
                        close_session(true);
                    }
                }
            });
        }

        public void send_event(string event_schema_id, Hashtable payload, EventResponseDelegate event_delegate=null)
        {
            // session_ok calls event_delegate(false) itself when there is no session.
            if (!session_ok(event_delegate))
            {
                return;
            }

            Hashtable request_data = new Hashtable();
            request_data.Add("event_schema_id", event_schema_id);
            request_data.Add("session_id", m_session_id);
            request_data.Add("project_sku_id", m_project_sku_id);
            request_data.Add("player_id", m_player_id);
            request_data.Add("event_type", "json");
            // The caller's payload table is nested in the body and encoded with it by
            // JsonSerializer.Encode in GoopRequest.issue_post.
            request_data.Add("payload", payload);

            string url = "/skus/" + m_project_sku_id + "/events";
            issue_post(url, request_data, delegate (Hashtable responseObj) {

                if (is_goop_success(responseObj))
                {
                    Slog.Log("Goop event accepted");
                    if (event_delegate != null)
                    {
                        event_delegate(true);
                    }
                }
                else
                {
                    Slog.Log("Goop event failed");
                    if (event_delegate != null)
                    {
                        event_delegate(false);
                    }
                }
            });
            // Logged right after the request is queued; the reply and its callback come on a later
            // frame.
            Slog.Log("event has been sent, waiting response");
        }

        public void get_title_settings(ResponseDelegate response_delegate)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            string query = "/skus/" + m_project_sku_id + "/settings";
            // No query table is passed, but issue_get still adds goop_environment.
            issue_get(query, null, response_delegate);
        }

        public void get_blob(ResponseDelegate response_delegate, string blob_id)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            string query = "/skus/" + m_project_sku_id + "/blobs/" + blob_id;
            issue_get(query, null, response_delegate);
        }

        public void get_blobs_matching(ResponseDelegate response_delegate, string blob_pattern, int count = 10, string blob_page_begin = null, bool reverse_order = false)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            Hashtable parameters = new Hashtable();
            // Values are escaped here because generate_params appends query values exactly as
            // given.
            parameters.Add("blob_index", WWW.EscapeURL(blob_pattern));
            // Sent as a string, since generate_params casts every value to string; the default
            // page size is 10.
            parameters.Add("count", count.ToString());
            if (blob_page_begin != null)
            {
                parameters.Add("page_begin", WWW.EscapeURL(blob_page_begin));
            }
            if (reverse_order)
            {
                // Sent only when true, as the text "True" produced by bool.ToString.
                parameters.Add("reverse", WWW.EscapeURL(reverse_order.ToString()));
            }

            string query = "/skus/" + m_project_sku_id + "/blobs";
            issue_get(query, parameters, response_delegate);
        }

        public void get_environment(string version, ResponseDelegate response_delegate)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            Hashtable parameters = new Hashtable();
            // The version is escaped for the same reason as the blob parameters above.
            parameters.Add("version", WWW.EscapeURL(version));

            string query = "/skus/" + m_project_sku_id + "/environment";
            issue_get(query, parameters, response_delegate);
        }

        public void get_player_record(ResponseDelegate response_delegate, string player_id, string field = null,
                                      string project_sku_override = null)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            Hashtable parameters = new Hashtable();

            if (field != null)
            {
                // field_name is sent only when a field is given.
                parameters.Add("field_name", WWW.EscapeURL(field));
            }

            // project_sku_override reads the player under a different sku; without it the
            // session's sku is used.
            string sku_id = project_sku_override != null ? project_sku_override : m_project_sku_id;

            string query = "/skus/" + sku_id + "/players/" + player_id;
            issue_get(query, parameters, response_delegate);
        }

        public void get_player_achievements(ResponseDelegate response_delegate, string player_id)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            string query = "/skus/" + m_project_sku_id + "/players/" + player_id + "/achievements";
            issue_get(query, null, response_delegate);
        }

        public void get_leaderboard_page(ResponseDelegate response_delegate, string leaderboard_schema_id,
                            string per_value, int index, int count, string player_id = null)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            // Builds a dotted leaderboard name; for example sku "abc", schema "s1" and environment
            // "dev" give "goop.leaderboard.abc.schema.s1.environment.dev", and a per_value "p"
            // appends ".per_value.p".
            string url = "goop.leaderboard." + project_sku_id + ".schema." + leaderboard_schema_id + ".environment." + environment;
            if (per_value != null)
            {
                url = url + ".per_value." + per_value;
            }

            Hashtable parameters = new Hashtable();
            // Index and count are converted to strings because generate_params casts each value to
            // string.
            parameters.Add("index", index.ToString());
            parameters.Add("count", count.ToString());
            if (player_id != null)
            {
                parameters.Add("player_id", player_id);
            }

            string query = "/skus/" + m_project_sku_id + "/leaderboards/" + url;
            issue_get(query, parameters, response_delegate);
        }

        public void mbws_check_word(string word, string uid, ResponseDelegate response_delegate)
        {
            if (!session_ok(response_delegate))
            {
                return;
            }

            // The word and uid are escaped into path segments rather than sent as query
            // parameters.
            string query = "/skus/" + m_project_sku_id + "/thirdparty/mbws/" + WWW.EscapeURL(word) + "/" + WWW.EscapeURL(uid);
            // Left empty; issue_get adds only goop_environment to it.
            Hashtable parameters = new Hashtable();

            issue_get(query, parameters, response_delegate);

            Slog.Log("mbws event has been sent, waiting response");

        }

        public void set_ios_push_token(string push_code)
        {
            // The session is checked directly because this method has no callback to pass to
            // session_ok.
            if (this.session_id == null)
                return;

            Hashtable request_data = new Hashtable();
            Hashtable payload = new Hashtable();
            Hashtable parameters = new Hashtable();

            // POST requests get no automatic goop_environment, so it is added here as a query
            // parameter.
            parameters.Add("goop_environment", m_environment);

            payload.Add("push_code", push_code);

            request_data.Add("session_id",m_session_id);
            request_data.Add("project_sku_id",m_project_sku_id);
            request_data.Add("event_type","create_push_code");
            request_data.Add("player_id",m_player_id);
            request_data.Add("payload",payload);

            // player_id is the property over m_player_id, so this path names the session's own
            // player.
            string query = "/skus/" + m_project_sku_id + "/players/" + player_id + "/push-code";

            // No callback is given, so the reply is discarded.
            issue_post_with_params(query, request_data, parameters,null);
            Slog.Log("set ios push code sent");
       }

        /// <summary>
        /// goop_environment is added to the caller's own table unless that table already has the
        /// key; with no session the value is null, and the query then carries the key with an empty
        /// value.
        /// </summary>
        public void issue_get(string url, Hashtable parameters, ResponseDelegate response_delegate = null)
        {
            if (parameters == null)
            {
                parameters = new Hashtable();
            }
            if (!parameters.ContainsKey("goop_environment"))
            {
                parameters.Add("goop_environment", m_environment);
            }

            GoopRequest.issue_get(m_endpoint + url, parameters, m_api_key, m_api_secret, delegate (Hashtable result) {
                if (response_delegate != null)
                {
                    response_delegate(result);
                }
            });
        }

        public void issue_post(string url, Hashtable data, ResponseDelegate response_delegate = null)
        {
            issue_post_with_params(url,data,null,response_delegate);
        }

        /// <summary>
        /// data is JSON-encoded by GoopRequest.issue_post; parameters may be null, in which case
        /// the query carries only the signature and key.
        /// </summary>
        public void issue_post_with_params(string url, Hashtable data, Hashtable parameters, ResponseDelegate response_delegate = null)
        {
            GoopRequest.issue_post(m_endpoint + url, parameters, data, m_api_key, m_api_secret, delegate (Hashtable result) {
                if (response_delegate != null)
                {
                    response_delegate(result);
                }
            });
        }

        /// <summary>
        /// Analyzes goop response
        /// </summary>
        /// <param name="obj">the goop response</param>
        /// <returns></returns>
        public static bool is_goop_success(Hashtable obj)
        {
            // A null reply fails without a log entry. Success is checked first and Status only
            // when Success is absent, and either must equal a boxed true, so a string "true"
            // counts as failure.
            if (obj != null)
            {
                if (obj.ContainsKey("Success"))
                {
                    if (obj["Success"].Equals(true))
                    {
                        return true;
                    }
                    else
                    {
                        Slog.LogWarning("Goop: Error: " + obj.ToString());
                        return false;
                    }
                }
                else if (obj.ContainsKey("Status"))
                {
                    if (obj["Status"].Equals(true))
                    {
                        return true;
                    }
                    else
                    {
                        Slog.LogWarning("Goop: Error: " + obj.ToString());
                        return false;
                    }
                }
                else
                {
                    Slog.LogWarning("Goop: got Goop result, but no 'Success' field, may be badly formed...");
                    return false;
                }
            }
            else 
            {
                return false;
            }
        }

        /// <summary>
        /// Tells the caller whether to go on; on a missing session it has already invoked the
        /// callback with null.
        /// </summary>
        bool session_ok(ResponseDelegate resp_delegate)
        {
            if (session_id == null)
            {
                if (resp_delegate != null)
                {
                    resp_delegate(null);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check for event callbacks, which are given false instead of null.
        /// </summary>
        bool session_ok(EventResponseDelegate evnt_resp_delegate)
        {
            if (session_id == null)
            {
                if (evnt_resp_delegate != null)
                {
                    evnt_resp_delegate(false);
                }
                return false;
            }

            return true;
        }

        static string environment_from_session_id(string session_id)
        {
            // i <= 0 rejects an id with no '-' (IndexOf returns -1) as well as one that starts
            // with '-', which would give an empty prefix.
            int i = session_id.IndexOf('-');
            if (i <= 0)
            {
                Slog.LogWarning("could not get enviornment from session id: " + session_id);
                return null;
            }

            return session_id.Substring(0, i);
        }

        static string GetJsonString(Hashtable data, string key)
        {
            // Returns null when the table is null, the key is absent or the value is not a string,
            // so callers need only a null check.
            if ((data == null) || !data.Contains(key) || (data[key].GetType() != typeof(string)))
            {
                return null;
            }

            return data[key] as string;
        }
    }

    /// <summary>
    /// Used internally to create a GoopRequest game object and orchestrate the request.
    /// </summary>
    public class GoopRequest : MonoBehaviour
    {
        /// <summary>
        /// Receives the decoded JSON object or null; the Goop class's callbacks are wrapped in
        /// lambdas of this type.
        /// </summary>
        public delegate void ResponseDelegate(Hashtable resonse);

        public enum Method
        {
            GET = 0,
            POST = 1,
        }

        /// <summary>
        /// These fields are filled by request immediately after AddComponent and read by the
        /// coroutine that Start launches.
        /// </summary>
        Method m_method;
        string m_url;
        byte[] m_data;
        ResponseDelegate m_response_delegate;
        
        // when GoopRequest has a request running, it is additive to s_num_requests, then 
        // when finished, it subtracts the same number
        static int s_num_requests;

        /// <summary>
        /// A GET carries no body, so the signature is computed over the URL string.
        /// </summary>
        public static void issue_get(string url, Hashtable parameters, string api_key, string api_secret, ResponseDelegate response_delegate = null)
        {
            request(Method.GET, url, parameters, null, api_key, api_secret, response_delegate);
        }

        /// <summary>
        /// Sends data as a raw string body, unlike the Hashtable overload below.
        /// </summary>
        public static void issue_post(string url, Hashtable parameters, string data, string api_key, string api_secret, ResponseDelegate response_delegate = null)
        {
            request(Method.POST, url, parameters, data, api_key, api_secret, response_delegate);
        }

        public static void issue_post(string url, Hashtable parameters, Hashtable data, string api_key, string api_secret, ResponseDelegate response_delegate = null)
        {
            // The table is JSON-encoded before signing, so the signature covers exactly the bytes
            // that are sent.
            request(Method.POST, url, parameters, JsonSerializer.Encode(data), api_key, api_secret, response_delegate);
        }

        /// <summary>
        /// True from the moment request is entered until the coroutine finishes, callback included.
        /// </summary>
        public static bool busy
        {
            get { return s_num_requests > 0; }
        }

        void Start()
        {
            // Start runs only after request has filled the fields, since Unity defers Start past
            // AddComponent; DontDestroyOnLoad keeps the object and its coroutine alive across
            // scene loads.
            DontDestroyOnLoad(gameObject);
            StartCoroutine(launch_request());
        }

        IEnumerator launch_request()
        {
            DateTime time_beg = DateTime.Now;
            // The method chooses the WWW constructor, and passing a body selects POST.
            using (WWW www = m_method == Method.GET ? new WWW(m_url) : new WWW(m_url, m_data))
            {
                yield return www;
                DateTime time_end = DateTime.Now;
                // Any transport error reaches the callback as null.
                if (!string.IsNullOrEmpty(www.error))
                {
                    Slog.LogWarning("GoopRequest: got error: \n" + www.error);
                    if (m_response_delegate != null)
                    {
                        m_response_delegate(null);
                    }
                }
                else
                {
                    if (Slog.debug_output)
                    {
                        Slog.Log("GoopRequest: got reponse: \n" + www.text);
                    }
                    if (m_response_delegate != null)
                    {
                        // The try covers both the Hashtable cast and the callback, so a reply that
                        // is not a JSON object, or an exception thrown by the callback, leads to
                        // m_response_delegate(null); after a throwing callback that is a second
                        // call.
                        try
                        {
                            m_response_delegate((Hashtable)JsonSerializer.Decode(www.text));
                        }
                        catch (Exception e)
                        {
                            Slog.LogError("GoopRequest: json decode error for request: " + e.ToString());
                            Slog.LogError(m_url);
                            m_response_delegate(null);
                        }
                    }
                }
                Slog.Log("GoopRequest: finished in "+(time_end-time_beg).ToString() + ".");
            }
            // Decremented only after the callback has run, which is why busy is still true inside
            // callbacks; the object is then destroyed.
            s_num_requests--;
            Destroy(gameObject);
        }

		static void request(Method method, string url, Hashtable parameters, string data, string api_key, string api_secret, 
                            ResponseDelegate response_delegate = null)
		{
			// Counted before anything else, so busy becomes true synchronously, before the request
			// is actually sent.
			s_num_requests++;
			Slog.Log("Goop: url: " + url + generate_params(parameters));
            if ((data != null) && (data != string.Empty) && Slog.debug_output)
            {
                Slog.Log("GoopRequest: sending data: \n" + data);
            }
            // Null and empty bodies both become null, so they are signed and sent as no body.
            byte[] data_raw = (data != null) && (data != string.Empty) ? string_to_bytes(data) : null;
            // The signature covers the URL with its query but without goop_signature and goop_key;
            // the next line enumerates the same unchanged table again, so the key order matches
            // what was signed.
            string signature = sign_request(url + generate_params(parameters), method.ToString(), data_raw, api_key, api_secret);
            string url_final = url + generate_params(parameters, signature, api_key);

            // The fields are assigned after AddComponent but before Start runs, so the coroutine
            // sees them all.
            GameObject go = new GameObject("GoopRequest");
            GoopRequest gr = go.AddComponent<GoopRequest>();
            gr.m_method = method;
            gr.m_url = url_final;
            gr.m_data = data_raw;
            gr.m_response_delegate = response_delegate;
		}

        /// <summary>
        /// Joins keys and values with '?' then '&amp;', putting the signature and key last. For
        /// example, {a:"1"} with signature "s" and key "k" gives
        /// "?a=1&amp;goop_signature=s&amp;goop_key=k", and no input gives "". Values are cast to
        /// string, so a non-string value throws InvalidCastException.
        /// </summary>
        static string generate_params(Hashtable parameters, string signature=null, string api_key=null)
        {
            int parameter_count = 0;

            StringBuilder builder = new StringBuilder(256);
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    builder.Append(parameter_count > 0 ? "&" : "?");
                    builder.Append(key);
                    builder.Append("=");
                    builder.Append((string)parameters[key]);
                    ++parameter_count;
                }
            }

            // signature and key go on the end
            if (signature != null)
            {
                builder.Append(parameter_count > 0 ? "&" : "?");
                builder.Append("goop_signature");
                builder.Append("=");
                builder.Append(WWW.EscapeURL(signature));
                ++parameter_count;
            }

            if (api_key != null)
            {
                builder.Append(parameter_count > 0 ? "&" : "?");
                builder.Append("goop_key");
                builder.Append("=");
                builder.Append(WWW.EscapeURL(api_key));
                ++parameter_count;
            }

            return builder.ToString();
        }

        static string sign_request(string url_without_signing, string method, byte[] rawData, string api_key, string api_secret)
        {
            // Method.ToString already yields upper case; ToUpper keeps the PUT/POST comparison
            // exact.
            method = method.ToUpper();
            byte[] data;
            
            // generate data portion of the signing url
            string final_url = url_without_signing + "___";
            // The HMAC key is the text "url___METHOD___key___secret", with the unsigned URL
            // including its query.
            final_url = final_url + method + "___";
            final_url = final_url + api_key + "___";
            final_url = final_url + api_secret;

            // the data of the request, if present
            if (rawData != null && (method.Equals("PUT") || method.Equals("POST")))
            {
                // A POST or PUT with a body signs the body bytes; otherwise the message is the
                // unsigned URL text itself.
                data = rawData;
            }
            else
            {
                data = string_to_bytes(url_without_signing);
            }

            // The 16-byte MD5 HMAC is written as 32 lowercase hex characters and escaped into the
            // query by generate_params.
            HMACMD5 hmac = new HMACMD5(string_to_bytes(final_url));
            byte[] hash = hmac.ComputeHash(data);

            StringBuilder hexhash = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                hexhash.Append(hash[i].ToString("x2"));
            }
            string final_data = hexhash.ToString();

            return final_data;
        }

        static byte[] string_to_bytes(string str)
        {
            // ASCII encoding turns each non-ASCII character into '?', both in signed text and in
            // sent bodies.
            return System.Text.Encoding.ASCII.GetBytes(str);
        }
    }
}
