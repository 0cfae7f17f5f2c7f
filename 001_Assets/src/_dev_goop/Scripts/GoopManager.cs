/*
 * Wraps a Goop client in a single shared instance that the game uses for analytics events,
 * achievements, leaderboards, ghost blobs, player records and title settings. The private
 * constructor reads the "goop" config, maps logical event and leaderboard names to platform ids,
 * restores cached state from PlayerPrefs and then creates the Goop client. Outgoing events either
 * go straight to Goop or, when offline or without a session, into two capped in-memory queues;
 * process_next_queued_event drains them one at a time and flush persists them. Multi-step lookups
 * run one request at a time: a closure keeps an index and issues the next request from the
 * previous request's callback. Title settings are held in memory, and some are mirrored to
 * PlayerPrefs so a later launch can fall back to them.
 */
using HTTP;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using eltero;

/// <summary>
/// Singleton: the constructor is private and the only instance is created by the static initializer
/// of m_instance, so all state below is shared by every caller.
/// </summary>
public class GoopManager
{
    /// <summary>
    /// Produced by get_player_achievements, which sets unlocked to true for every entry it returns.
    /// </summary>
    public struct Achievement
    {
        public string achievement_id;
        public bool unlocked;
    }

    public delegate void ReceiveAchievementsDelegate(Achievement[] achievements);

	/// <summary>
	/// track_time is in seconds, converted from the millisecond value in the leaderboard entry;
	/// player_name is empty until the name lookup fills it, and stays empty if that lookup fails.
	/// </summary>
	public struct LeaderboardEntry
	{
		public string player_name;
		public float track_time;
	}
	public delegate void ReceiveLeaderboardDelegate(LeaderboardEntry[] entries);

    public delegate void ReceivePlayerNameDelegate(string player_name);
	public delegate void ReceivePlayerNamesDelegate(string[] player_names);

    public delegate void ReceivePlayerDataDelegate(string save_data);
    public delegate void RecievePlayerIDDelegate(string player_id);
    public delegate void RecievePlayerIDsDelegate(string[] player_ids);

	/// <summary>
	/// Copied field by field into the "vehicle_unlock" payload by send_vehicle_unlock; input_time
	/// is given in seconds and sent as whole milliseconds.
	/// </summary>
	public struct VehicleUnlockEvent
	{
		public string vehicle_id;
		public string vehicle_scanned;
		public string vehicle_code_entry;
		public string vehicle_purchased;
		public string vehicle_rewarded;
		public string input_error;
		public float  input_time;
	}

	/// <summary>
	/// send_end_of_level sends track_time as integer milliseconds and joins mode with track_id to
	/// build the mode track id.
	/// </summary>
	public struct EndOfLevelEvent
	{
		public string track_id;
		public string car_id;
		public int coins;
		public int place;
		public string mode;
		public float track_time;
		public int stars;
		public int laps;
		public bool completed;
		public string next;
	}

    /// <summary>
    /// Receives null when no ghost could be found or fetched.
    /// </summary>
    public delegate void ReceiveGhostDelegate(string b64_data);

    /// <summary>
    /// The array has one slot per project SKU, in the order of get_all_project_sku_ids, or a single
    /// slot for an anonymous player; a slot is null where no data was found.
    /// </summary>
    public delegate void ReceivePlatformAgnosticPlayerDataDelegate(string[] save_datas);

	/// <summary>
	/// Written as the first int of the cached blob; load_cached_data reads this layout, reads
	/// version 1 through load_queues_v1 and ignores any other version.
	/// </summary>
	private const int VERSION = 2;
	/// <summary>
	/// PlayerPrefs key for the encoded blob that holds the player name and both queues;
	/// load_cached_data deletes it after every read attempt.
	/// </summary>
	private const string PLAYER_PREFS_EVENT_QUEUE_KEY = "eltero_goop_blobs";
	private const string QUEUE_SALT = "QUEUE_SALT_PLACEHOLDER";
	/// <summary>
	/// Cap for each queue separately: when a queue already holds 1000 items, its oldest item is
	/// dropped before the new one is added, so the count stays at 1000.
	/// </summary>
	private const int MAX_QUEUE_SIZE = 1000;

	/// <summary>
	/// These strings are used both as title-setting names and as the PlayerPrefs keys of their
	/// cached fallback values.
	/// </summary>
	private const string CAR_ASSET_URL_KEY = "car_asset_url";
	private const string TRACK_ASSET_URL_KEY = "track_asset_url";
	private const string TRANSLATIONS_URL_KEY = "translations_asset_url";
	private const string ACTIVE_CHALLENGES_KEY = "active_challenges";

	private Goop                         m_goop;
	/// <summary>
	/// Keyed by the config entry's Name, with the platform-specific event id in the value;
	/// send_event indexes it directly, so an unknown event name throws KeyNotFoundException.
	/// </summary>
	private Dictionary<string, EventInfo> m_event_infos;
	/// <summary>
	/// Maps a logical leaderboard name to its platform id; get_best_track_times looks up
	/// "track_time".
	/// </summary>
	private Dictionary<string, string>   m_leaderboard_ids;
	private string                       m_sku_id;
	/// <summary>
	/// True from the start of create_session until its callback runs, whether the session succeeded
	/// or not; while it is true, send_event queues events that allow queuing.
	/// </summary>
	private bool                         m_refreshing_session = false;
	/// <summary>
	/// Index order matters: slot i of the per-SKU id and data arrays built by the cross-platform
	/// lookups belongs to SKU i.
	/// </summary>
	private string[]					 m_all_project_sku_ids;

	
	/// <summary>
	/// An empty string marks the player as anonymous; a non-empty name is used as the session login
	/// id instead of the device identifier.
	/// </summary>
	private string                       m_player_name = string.Empty;
	/// <summary>
	/// Normal-priority events; process_next_queued_event sends these before any spam-priority ones.
	/// </summary>
	private Queue<QueueItem>			 m_event_queue;
	private Queue<QueueItem>			 m_spam_event_queue;

	// titlesettings data
	private bool m_title_settings_available;
	/// <summary>
	/// Replaced wholesale on each successful refresh; empty until then, so lookups return their
	/// defaults.
	/// </summary>
	private Dictionary<string,string>    m_title_settings = new Dictionary<string, string>();

    /// <summary>
    /// The order matters: load_cached_data must run before the name check because it can restore a
    /// saved name, and the Goop client is created last from the platform init values. A duplicate
    /// event or leaderboard name in the config makes Dictionary.Add throw.
    /// </summary>
    private GoopManager()
    {
        Config goop_config = Config.GetRootConfig("goop");

        string app_version = goop_config.GetSubConfig("init").GetString("app_version");

        Config platform_init_config = goop_config.GetSubConfig("init").GetPlatform();
        string endpoint             = platform_init_config.GetString("endpoint");
        string key                  = platform_init_config.GetString("key");
        string private_key          = platform_init_config.GetString("private");
        m_sku_id                    = platform_init_config.GetString("skuID");

        // parse events
        m_event_infos = new Dictionary<string, EventInfo>();
        Config[] event_configs = goop_config.GetSubConfig("events").GetSubConfigs("event");
        foreach(var config in event_configs)
        {
			EventInfo event_info = new EventInfo();
			event_info.event_id = config.GetPlatform().GetString("id");
			// Any queue value other than the three listed, including a missing one, falls back to
			// Normal.
			switch(config.GetString("queue"))
			{
			case "normal":
				event_info.queue_priority = EventQueuePriority.Normal;
				break;
			case "spam":
				event_info.queue_priority = EventQueuePriority.Spam;
				break;
			case "noqueue":
				event_info.queue_priority = EventQueuePriority.NoQueue;
				break;
			default:
				event_info.queue_priority = EventQueuePriority.Normal;
				break;
			}

            m_event_infos.Add(config.Name, event_info);
        }
        
        // parse leaderboards
        m_leaderboard_ids = new Dictionary<string, string>();
        Config[] leaderboard_configs = goop_config.GetSubConfig("leaderboards").GetSubConfigs("leaderboard");
        foreach(var config in leaderboard_configs)
        {
            m_leaderboard_ids.Add(config.Name, config.GetPlatform().GetString("id"));
        }

		// create a handy array with all the sku ids:
		m_all_project_sku_ids = get_all_project_sku_ids();

        Slog.Log("GoopManager: loading cached data");
        load_cached_data();

		// A name restored from the cache takes precedence; the registration system's user name is
		// only used when none was cached.
		if(m_player_name == string.Empty)
		{
			// if there's no saved player name, check for one in calvirel mrs
			m_player_name = hack_get_mrs_user_name();
		}

		m_goop = new Goop(endpoint, key, private_key, app_version);
    }

    /// <summary>
    /// Built by the static initializer, so the constructor runs once, the first time the class is
    /// used.
    /// </summary>
    private static GoopManager m_instance = new GoopManager();
    public static GoopManager instance { get { return m_instance; } }

	public bool busy { get { return m_goop.busy; } }
	public bool refreshing_session { get { return m_refreshing_session; } }
	public bool has_session { get { return m_goop.has_session; }}
	
    public string player_platform_uid { get { return m_goop.player_platform_uid; } }
	public string player_name { get { return m_player_name; } }
	public string player_id { get { return m_goop.player_id; } }

	public string environment { get { return m_goop.environment; } }

	/// <summary>
	/// True only when the session has given a platform uid and a player name is set.
	/// </summary>
	public bool has_first_party_id { get { return !string.IsNullOrEmpty(player_platform_uid) && m_player_name != string.Empty; } }

	public bool has_queued_events {  get { return (m_event_queue.Count > 0 || m_spam_event_queue.Count > 0); } }

	public bool are_title_settings_available { get { return m_title_settings_available; } }

    /// <summary>
    /// Null is stored as an empty string, which makes the player anonymous for create_session and
    /// the platform-agnostic save-data lookup.
    /// </summary>
    public void set_calvirel_login(string user_id)
    {
        m_player_name = user_id != null ? user_id : string.Empty;
    }    

	/// <summary>
	/// Sends at most one queued event per call, so callers have to call it repeatedly. It does
	/// nothing while offline, without a session or while the client is busy. The stored JSON
	/// payload is decoded back into a Hashtable before sending.
	/// </summary>
	public void process_next_queued_event()
	{
		if(Application.internetReachability != NetworkReachability.NotReachable && has_session && !busy)
		{
			// The normal queue must be empty before anything from the spam queue is sent.
			if(m_event_queue.Count > 0)
			{
				Slog.Log("GoopManager: sending queued event");
			    QueueItem queue_item = m_event_queue.Dequeue();
                var event_payload = HTTP.JsonSerializer.Decode(queue_item.payload) as System.Collections.Hashtable;
                m_goop.send_event(queue_item.event_id, event_payload);
			}
			else if(m_spam_event_queue.Count > 0)
			{
				Slog.Log("GoopManager: sending queued sp event");
				QueueItem queue_item = m_spam_event_queue.Dequeue();
				var event_payload = HTTP.JsonSerializer.Decode(queue_item.payload) as System.Collections.Hashtable;
				m_goop.send_event(queue_item.event_id, event_payload);
			}
		}
	}

    /// <summary>
    /// Only clears the player name and closes the session when no request is in flight; both queues
    /// are left as they are.
    /// </summary>
    public void reset()
    {
        if(!busy)
        {
            m_player_name = string.Empty;
            m_goop.close_session(true);
        }
        else
        {
            Debug.LogError("GoopManager: Cannot reset, was busy!");
        }
    }

	public void refresh_session()
	{
		create_session();
	}

	public void ping_session()
	{
		m_goop.ping_session(true);
	}

	/// <summary>
	/// Goes through send_event, so whether it is queued or sent now depends on the "boot_event"
	/// queue setting and on connectivity.
	/// </summary>
	public void boot_event(Goop.EventResponseDelegate event_delegate = null)
	{
        Hashtable payload = new Hashtable();
		
		payload.Add("platform", Util.GetPlatform());
        payload.Add("devicemodel", Util.GetDeviceType());
		payload.Add("resolution", Util.GetResolution());
		payload.Add("osversion", Util.GetOSVersion());
		payload.Add("buildversion", Util.GetBuildVersion());
		
		send_event("boot_event", payload, event_delegate);
	}

	/// <summary>
	/// Returns default_val for any missing key, which includes every key before the first
	/// successful refresh_title_settings.
	/// </summary>
	public string get_title_setting_str(string key, string default_val = "")
	{
		if(m_title_settings.ContainsKey(key))
		{
			return m_title_settings[key];
		}
		else
		{
			return default_val;
		}
	}

	public double get_title_setting_num(string key, double default_val = 0)
	{
		var string_val = get_title_setting_str(key, string.Empty);

		try
		{
			return Convert.ToDouble(string_val);
		}
		catch(FormatException)
		{
			// not a valid number:
			return default_val;
		}
		catch(InvalidCastException)
		{
			// not a number in the proper format
			return default_val;
		}
		catch(OverflowException)
		{
			// number out of range
			return default_val;
		}
	}

	/// <summary>
	/// Asynchronous. On success it replaces the in-memory settings, sets the availability flag,
	/// mirrors the asset and translation URLs and the active challenges value into PlayerPrefs and
	/// saves them. On failure it only logs, and the previous settings and flag stay as they were.
	/// </summary>
	public void refresh_title_settings()
	{
		m_goop.get_title_settings(delegate(Hashtable result)
		    {
				if(Goop.is_goop_success(result) && result.ContainsKey("TitleSettings"))
				{
		            var outter_map = result["TitleSettings"] as Hashtable;
		            var inner_map = outter_map["title_settings_map"] as Hashtable;

		            // cache in the local dictionary
		            m_title_settings = new Dictionary<string, string>();
		            // The settings sit two levels deep: TitleSettings, then title_settings_map;
		            // each key and value is cast to string.
		            foreach (DictionaryEntry entry in inner_map)
		            {
		                m_title_settings.Add((string)entry.Key, (string)entry.Value);
					}
					m_title_settings_available = true;

					// update the playerprefs for fallbacks if it's available
					set_cache_from_title_settings(CAR_ASSET_URL_KEY);
					set_cache_from_title_settings(TRACK_ASSET_URL_KEY);
					set_cache_from_title_settings(TRANSLATIONS_URL_KEY);
					// reset is true here, so an empty or missing active_challenges removes the
					// cached value rather than leaving an older one in place.
					set_cache_from_title_settings(ACTIVE_CHALLENGES_KEY, true);
					PlayerPrefs.Save();
		            Slog.Log("GoopManager: refreshed title settings with " + m_title_settings.Count + " entries.");
				}
				else
				{
					Slog.LogWarning("GoopManager: Could not retrieve title settings!");
				}
			});
	}

    public void get_blob(Goop.ResponseDelegate response_delegate, string blob_id)
    {
        m_goop.get_blob(response_delegate, blob_id);
    }

    public void get_blobs_matching(Goop.ResponseDelegate response_delegate, string blob_pattern, int count = 10, string blob_page_begin = null, bool reverse_order = false)
    {
        m_goop.get_blobs_matching(response_delegate, blob_pattern, count, blob_page_begin, reverse_order);
    }

	/// <summary>
	/// Builds an "achievement" event for the current session's player_id, always marked complete;
	/// sent or queued through send_event.
	/// </summary>
	public void set_achievement(string guid, Goop.EventResponseDelegate event_delegate = null)
	{
		Hashtable achievement = new Hashtable();
        achievement.Add("achievement_id", guid);
        achievement.Add("player_id", player_id);
		achievement.Add("complete", true);
		achievement.Add("progress", "complete");

		Hashtable event_data = new Hashtable();
		event_data.Add("achievement", achievement);

		send_event("achievement", event_data, event_delegate);
	}

	/// <summary>
	/// Passes null on failure or when the result has no Progress map. Otherwise every key of
	/// Progress becomes one Achievement with unlocked set to true, in the Hashtable's enumeration
	/// order.
	/// </summary>
	public void get_player_achievements(ReceiveAchievementsDelegate achievements_delegate)
	{
		m_goop.get_player_achievements(delegate(Hashtable result)
		    {
				if(!Goop.is_goop_success(result) || !result.ContainsKey("Progress"))
				{
					achievements_delegate(null);
					return;
				}
				Hashtable progress = result["Progress"] as Hashtable;
                Achievement[] achievements = new Achievement[progress.Count];
                int achievement_ind = 0;
                foreach(string achievement_id in progress.Keys)
                {
                    Achievement achievement = new Achievement();
                    achievement.achievement_id = achievement_id;
                    achievement.unlocked = true;
                    achievements[achievement_ind++] = achievement;
                }

				achievements_delegate(achievements);
			},
		    player_id);
	}

	/// <summary>
	/// Two stages: one request fetches a page of the "track_time" leaderboard for the mode track id
	/// "competition_&lt;track_id&gt;", then get_player_names resolves every player id one at a time
	/// before the delegate runs. When around_player is set, the page is requested around the
	/// current player_id; otherwise null is passed.
	/// </summary>
	public void get_best_track_times(ReceiveLeaderboardDelegate leaderboard_delegate, string track_id, int index, int count, bool around_player = false) 
	{
		m_goop.get_leaderboard_page(delegate(Hashtable result) 
			{
				if(!Goop.is_goop_success(result))
				{
					leaderboard_delegate(null);
					return;
				}

				// The count arrives as a boxed long and is narrowed to int. Each entry is a list
				// whose item 1 is the player id and item 2 the time in milliseconds; for example
				// 83450 becomes 83.45 seconds.
				var count_received = (int) (long)result["count-received"];
				ArrayList entries = result["entries"] as ArrayList;

				string[] player_ids = new string[count_received];
				LeaderboardEntry[] leaderboard_entries = new LeaderboardEntry[count_received];
				for(int i = 0; i < count_received; i++)
				{
					ArrayList entry = entries[i] as ArrayList;
					player_ids[i] = (string) entry[1];
					LeaderboardEntry lb_entry = new LeaderboardEntry();
					lb_entry.track_time = ((long)entry[2]) / 1000f;
					lb_entry.player_name = string.Empty;
					leaderboard_entries[i] = lb_entry;
                }
                // When the page is empty, the name lookup is skipped and the empty array is
                // delivered straight away.
                if(player_ids.Length > 0)
                {
                    get_player_names(delegate(string[] player_names)
                        {
                            for(int i = 0; i < count_received; i++)
                            {
                                // player_names is parallel to player_ids and never holds null,
                                // because get_player_names turns failed lookups into empty
                                // strings.
                                leaderboard_entries[i].player_name = player_names[i];
                            }
                            leaderboard_delegate(leaderboard_entries);
                        }, player_ids);
                }
                else leaderboard_delegate(leaderboard_entries);
		    },
			m_leaderboard_ids["track_time"], 
			create_mode_track_id(track_id, track.Config.Mode.competition.ToString()), 
			index, 
			count, 
			around_player ? player_id : null);
	}

    /// <summary>
    /// Sends a "ghost" blob with three lookup indexes, padded to the required five by
    /// create_blob_indexes. For car "c1" of class X on track "t1", the indexes are
    /// "ghosts.v5.car.t1.c1", "ghosts.v5.car_type.t1.X" and "ghosts.v5.track.t1".
    /// </summary>
    public void send_ghost(string b64_data, string track_id, string car_id, Goop.EventResponseDelegate event_delegate = null)
    {
        // make up to 3 indexes for this ghost, so the blob can be found in different request methods (you can expand this to add limits per a user, among other context)
        Hashtable[] indexes = create_blob_indexes(new string[] 
            {
                create_ghost_per_car_index(car_id, track_id),
                create_ghost_per_car_type_index(CarResourceManager.properties(car_id).vehicle_class, track_id),
                create_ghost_per_track_index(track_id),
            });

        
        Hashtable blob = new Hashtable();
        blob.Add("blob_name", "ghost");
        blob.Add("blob_description", "ghost");
        blob.Add("blob_data", b64_data);
        blob.Add("blob_indexes", indexes);
        
        Hashtable event_data = new Hashtable();
        event_data.Add("blob", blob);

        send_event("blob", event_data, event_delegate);
    }

    /// <summary>
    /// Tries the three indexes from most to least specific, one request at a time, and stops at the
    /// first non-null ghost; the delegate gets null only after all three fail.
    /// </summary>
    public void get_ghost(string track_id, string car_id, ReceiveGhostDelegate ghost_delegate)
    {
        string[] blob_indexes_to_try = new string[] 
        {
            create_ghost_per_car_index(car_id, track_id),
            create_ghost_per_car_type_index(CarResourceManager.properties(car_id).vehicle_class, track_id),
            create_ghost_per_track_index(track_id)
        };

        int cur_ind = 0;

        // Declared as null first so the anonymous method can refer to itself and issue the next
        // attempt.
        ReceiveGhostDelegate on_blob_result = null;

        on_blob_result = delegate(string result)
            {
                // cur_ind still points at the index just tried when this is logged; it is advanced
                // right after.
                Slog.Log("GoopManager: Tried ghost pattern: " + blob_indexes_to_try[cur_ind]);
                cur_ind++;

                if(result != null)
                {
                    Slog.Log("GoopManager: found ghost");
                    // found ghost, we're done
                    ghost_delegate(result);
                }
                else if(cur_ind == blob_indexes_to_try.Length)
                {
                    Slog.Log("GoopManager: no ghost ghost found, out of indexes to try");
                    // no suitable ghost was found, and all the indexes are used up. give up:
                    ghost_delegate(result);
                }
                else
                {
                    Slog.Log("GoopManager: trying next ghost index...");
                    // try the next index:
                    get_ghost_with_blob_pattern(blob_indexes_to_try[cur_ind], on_blob_result);
                }
            };

        get_ghost_with_blob_pattern(blob_indexes_to_try[cur_ind], on_blob_result);
    }

    /// <summary>
    /// Sends a "player_record" event holding the save data, the display name and the current
    /// language. The marker key is added only for a named player.
    /// </summary>
    public void send_player_save_data(string save_data, Goop.EventResponseDelegate event_delegate = null)
    {
        Hashtable payload = new Hashtable();
        payload["player_save_data"] = save_data;
        payload["player_display_name"] = player_name;
        payload["player_language"] = Language.CurrentLanguage().ToString();

        // hack to mark players as transmitted
        if(!String.IsNullOrEmpty(player_name))
        {
            payload["calvirel_mrs_marker"] = string.Empty;
        }

		send_event("player_record", payload, event_delegate);
    }

    /// <summary>
    /// Reports three outcomes: the stored save data, or an empty string if the record has no save
    /// field; an empty string for a "Not Found" reply; and null for any other failure, which
    /// callers can treat as an error.
    /// </summary>
    public void get_player_save_data(ReceivePlayerDataDelegate player_delegate)
    {
		m_goop.get_player_record(delegate(Hashtable result) 
        {
            if (Goop.is_goop_success(result) && result["PlayerRecord"] != null)
            {
                var player_record = result["PlayerRecord"] as Hashtable;
                if(player_record["player_save_data"] != null)
                {
                    Slog.Log("GoopManager: found existing player data");
                    player_delegate((string) player_record["player_save_data"]);
                }
                else
                {
                    Slog.Log("GoopManager: found empty player data");
                    player_delegate(string.Empty);
                }
            }
            else if(result != null && (string) result["Message"] == "Not Found")
            {
                Slog.Log("GoopManager: no player data found.");
                player_delegate(string.Empty);
            }
            else
            {
                Slog.Log("GoopManager: could not retrieve player data from goop");
                player_delegate(null);
            }
        },
        player_id);
    }

    /// <summary>
    /// An anonymous player gets their own record wrapped in a one-element array, or null on
    /// failure; a named player's data is gathered across all project SKUs using the name as
    /// platform id.
    /// </summary>
    public void get_platform_agnostic_player_save_data(ReceivePlatformAgnosticPlayerDataDelegate player_delegate)
    {
		if(m_player_name == string.Empty)
		{
			Slog.Log("GoopManager: get_platform_agnostic_player_save_data for one anonymous player");
			get_player_save_data(delegate(string result)
				{
                    if(result != null)
                    {
                        player_delegate(new string[] {result});
                    }
                    else
                    {
                        player_delegate(null);
                    }
				});
		}
		else
		{
			get_platform_agnostic_player_record_field(player_delegate, m_player_name, "player_save_data");
		}
    }
	
	/// <summary>
	/// Two stages: resolve the player's id on every SKU, then fetch the requested field from each
	/// record in SKU order, passing the SKU at the same index. Slots without an id skip the request
	/// and are treated as "Not Found". Slots stay null when no field was found; for example ids [a,
	/// null, b, null] trigger two record requests and still yield four slots.
	/// </summary>
	public void get_platform_agnostic_player_record_field(ReceivePlatformAgnosticPlayerDataDelegate player_delegate, string player_platform_id, string field)
	{
        // Shaped like a server "Not Found" reply so that on_get_player_data takes its logging
        // branch and moves on to the next slot.
        var fakeNotFoundResponse = new Hashtable();
        fakeNotFoundResponse.Add("Message", "Not Found");
        fakeNotFoundResponse.Add("Success", true);
        get_cross_platform_player_ids(delegate(string[] player_ids)
        {
            string[] player_datas = new string[player_ids.Length];

            int cur_player_ind = 0;

            Goop.ResponseDelegate on_get_player_data = null;

            on_get_player_data = delegate(Hashtable player_data)
            {
                if(Goop.is_goop_success(player_data) && player_data.ContainsKey("PlayerRecord") && player_data["PlayerRecord"] != null)
                {
                    var player_record = player_data["PlayerRecord"] as Hashtable;
                    if(player_record.ContainsKey(field))
                    {
                        Slog.Log("GoopManager: found existing data for field");
                        player_datas[cur_player_ind] = (string) player_record[field];
                    }
                    else
                    {
                        Slog.Log("GoopManager: did not find field");
                    }
                }
                else if(player_data != null && (string) player_data["Message"] == "Not Found")
                {
                    Slog.Log("GoopManager: no player data found.");
                }
                else
                {
                    Slog.Log("GoopManager: could not retrieve player data from goop");
                }
                // Advances after every response, whatever its outcome, so one failed SKU does not
                // stop the chain.
                cur_player_ind++;
                if(cur_player_ind < player_datas.Length)
                {
                    if(String.IsNullOrEmpty(player_ids[cur_player_ind]))
                    {
                        on_get_player_data(fakeNotFoundResponse);
                    }
                    else
                    {
                        m_goop.get_player_record(on_get_player_data, player_ids[cur_player_ind], field, m_all_project_sku_ids[cur_player_ind]);
                    }
                }
                else
                {
                    player_delegate(player_datas);
                }
            };
            
            // Starts the chain with slot 0; there is always at least one slot because the SKU list
            // has four entries.
            if(String.IsNullOrEmpty(player_ids[cur_player_ind]))
            {
                on_get_player_data(fakeNotFoundResponse);
            }
            else
            {
                m_goop.get_player_record(on_get_player_data, player_ids[cur_player_ind], field, m_all_project_sku_ids[cur_player_ind]);
            }
            
        }, player_platform_id);
	}

    /// <summary>
    /// Requests only the display-name field; the delegate gets the name, an empty string when the
    /// record lacks it, or null on failure or "Not Found".
    /// </summary>
    public void get_player_name(ReceivePlayerNameDelegate player_name_delegate, string player_id)
    {
        m_goop.get_player_record(delegate(Hashtable result) 
            {
                if(Goop.is_goop_success(result) && result["PlayerRecord"] != null && (string)result["Message"] != "Not Found")
                {
                    var player_record = result["PlayerRecord"] as Hashtable;
                    if(player_record.ContainsKey("player_display_name"))
                    {
                        player_name_delegate((string) player_record["player_display_name"]);
                    }
                    else
                    {
                        player_name_delegate(string.Empty);
                    }
                }
                else
                {
                    player_name_delegate(null);
                }
            },
            player_id,
            "player_display_name");
    }

	/// <summary>
	/// Resolves names one request at a time in input order; an empty input returns an empty array
	/// at once, and any null name is stored as an empty string.
	/// </summary>
	public void get_player_names(ReceivePlayerNamesDelegate player_names_delegate, string[] player_ids)
	{
		if(player_ids.Length == 0)
		{
			player_names_delegate(new string[0]);
			return;
		}

		string[] player_names = new string[player_ids.Length];
		
		int cur_ind = 0;

		ReceivePlayerNameDelegate on_name_recieved = null;
		
		on_name_recieved = delegate(string player_name)
		{
			player_names[cur_ind] = (player_name != null) ? player_name : string.Empty;
			cur_ind++;
			if(cur_ind < player_ids.Length)
			{
				get_player_name(on_name_recieved, player_ids[cur_ind]);
			}
			else
			{
				player_names_delegate(player_names);
			}
		};
		
		get_player_name(on_name_recieved, player_ids[cur_ind]);
	}

    /// <summary>
    /// Without a session, the delegate gets null at once and no request is made; otherwise the
    /// lookup path is built from the SKU id and the platform id.
    /// </summary>
    public void get_cross_platform_player_id(RecievePlayerIDDelegate player_id_delegate, string player_platform_id, string project_sku_id)
    {
        if(!has_session)
        {
            player_id_delegate(null);
            return;
        }
        string path = "/skus/" + project_sku_id + "/playerplatformid/" + player_platform_id;
        m_goop.issue_get(path, null, delegate(Hashtable result)
        {
            if(Goop.is_goop_success(result) && result.ContainsKey("PlayerID"))
            {
                player_id_delegate((string) result["PlayerID"]);
            }
            else
            {
                Slog.Log("GoopManager: could get cross plat id for " + player_platform_id + ", on " + project_sku_id);
                // fail gracefully but log so we know:
                player_id_delegate(null);
            }
        });
    }

    /// <summary>
    /// Issues one lookup per project SKU in order and returns an array with one slot per SKU, with
    /// null where the lookup failed.
    /// </summary>
    public void get_cross_platform_player_ids(RecievePlayerIDsDelegate player_ids_delegate, string player_platform_id)
    {
        string[] player_ids = new string[m_all_project_sku_ids.Length];

        int cur_platform_ind = 0;

        RecievePlayerIDDelegate on_receive_id = null;

        on_receive_id = delegate(string result)
        {
            player_ids[cur_platform_ind] = result;
            cur_platform_ind++;
           
            if(cur_platform_ind < m_all_project_sku_ids.Length)
            {
                get_cross_platform_player_id(on_receive_id, player_platform_id, m_all_project_sku_ids[cur_platform_ind]);
            }
            else
            {
                player_ids_delegate(player_ids);
            }
        };

        get_cross_platform_player_id(on_receive_id, player_platform_id, m_all_project_sku_ids[cur_platform_ind]);
    }


	/// <summary>
	/// input_time is converted from seconds to whole milliseconds, for example 2.5 becomes 2500.
	/// </summary>
	public void send_vehicle_unlock(VehicleUnlockEvent unlock_data, Goop.EventResponseDelegate event_delegate = null)
	{
        Hashtable event_data = new Hashtable();
		
		event_data["vehicle_id"] = unlock_data.vehicle_id;
		event_data["vehicle_scanned"] = unlock_data.vehicle_scanned;
		event_data["vehicle_code_entry"] = unlock_data.vehicle_code_entry;
		event_data["vehicle_purchased"] = unlock_data.vehicle_purchased;
		event_data["vehicle_rewarded"] = unlock_data.vehicle_rewarded;
		event_data["input_error"] = unlock_data.input_error;
		event_data["input_time"] = (long)(unlock_data.input_time * 1000f);
		
		send_event("vehicle_unlock", event_data, event_delegate);
	}

	/// <summary>
	/// Sends a "crm_event" with the register action; send_calvirel_login differs only in the action
	/// value.
	/// </summary>
	public void send_calvirel_register(Goop.EventResponseDelegate event_delegate = null)
	{
		Hashtable payload = new Hashtable();
		
		payload["thirdparty_type"] = "calvirel_mrs";
		payload["thirdparty_crm_action"] = "register";
		
		send_event("crm_event", payload, event_delegate);
	}

	public void send_calvirel_login(Goop.EventResponseDelegate event_delegate = null)
	{
		Hashtable payload = new Hashtable();
		
		payload["thirdparty_type"] = "calvirel_mrs";
		payload["thirdparty_crm_action"] = "login";
		
		send_event("crm_event", payload, event_delegate);
	}

	/// <summary>
	/// A null error is sent as an empty string.
	/// </summary>
	public void send_collector_api_event(string api_type, string api_error, Goop.EventResponseDelegate event_delegate = null)
	{
		Hashtable payload = new Hashtable();

		payload["api_type"] = api_type;
		payload["api_error"] = api_error != null ? api_error : string.Empty;
		send_event("collectors_api", payload, event_delegate);
	}

	/// <summary>
	/// track_time is truncated to integer milliseconds (61.2345 becomes 61234), and mode_track_id
	/// is "&lt;mode&gt;_&lt;track_id&gt;".
	/// </summary>
	public void send_end_of_level(EndOfLevelEvent end_of_level_data, Goop.EventResponseDelegate event_delegate = null)
	{
		Hashtable payload = new Hashtable();
        
		payload["level_id"] = end_of_level_data.track_id;
		payload["vehicle_id"] = end_of_level_data.car_id;
		payload["mode_track_id"] = create_mode_track_id(end_of_level_data.track_id, end_of_level_data.mode);
		payload["vehicle_modifiers"] = string.Empty;
		payload["coins_earned"] = end_of_level_data.coins;
		payload["place"] = end_of_level_data.place;
		payload["level_type"] = end_of_level_data.mode;
		payload["level_time"] = (int)(end_of_level_data.track_time * 1000f);
		payload["level_stars"] = end_of_level_data.stars;
		payload["laps"] = end_of_level_data.laps;
		payload["completed"] = end_of_level_data.completed;
		payload["next"] = end_of_level_data.next;
		// hack to ensure goop associates the player id with a player in the player->name lookup table
		payload["ensure_player_name_hack_id"] = end_of_level_data.completed && player_name != string.Empty ? player_id : string.Empty;

		send_event("end_of_level", payload, event_delegate);
	}

	/// <summary>
	/// Sends the event. It will automatically be put in the cache if it's tagged with a queue when there's no session or connectivity is unreachable.
	/// </summary>
	/// <param name="event_name">Event name.</param>
	/// <param name="payload">Payload.</param>
	/// <param name="event_delegate">Event delegate.</param>
	public void send_event(string event_name, Hashtable payload, Goop.EventResponseDelegate event_delegate)
	{
		// Throws KeyNotFoundException if event_name was not declared in the events config.
		var event_info = m_event_infos[event_name];

		// Queuing is wanted when offline, when there is no session, or while a session refresh is
		// in flight.
		bool enqueue_event = Application.internetReachability == NetworkReachability.NotReachable || !has_session || refreshing_session;

		// NoQueue events skip this branch and are sent immediately even when queuing is wanted.
		if(event_info.queue_priority != EventQueuePriority.NoQueue && enqueue_event)
		{
			QueueItem enqueued_event = new QueueItem();
			// Stored as JSON text so the item can be persisted as a string;
			// process_next_queued_event decodes it back. The platform event id is stored so no
			// lookup is needed when sending.
			enqueued_event.payload = HTTP.JsonSerializer.Encode(payload);
			enqueued_event.event_id = event_info.event_id;

			switch(event_info.queue_priority)
			{
			case EventQueuePriority.Normal:
			{
				Slog.Log("GoopManager: queuing event");
                if(m_event_queue.Count == MAX_QUEUE_SIZE)
                {
                    // dequeue head if too many events were cached:
                    m_event_queue.Dequeue();
                }

				m_event_queue.Enqueue(enqueued_event);
				break;
			}
			case EventQueuePriority.Spam:
			{
				Slog.Log("GoopManager: queuing sp event");
                if(m_spam_event_queue.Count == MAX_QUEUE_SIZE)
                {
                    // dequeue head if too many events were cached:
                    m_spam_event_queue.Dequeue();
                }

				m_spam_event_queue.Enqueue(enqueued_event);
				break;
			}
			default:
				Slog.LogError("GoopManager: unhandled queue priority!");
				break;
			}

            // Reports success as soon as the event is queued, before any network send, so callers
            // cannot tell a queued event from a delivered one.
            if(event_delegate != null)
            {
                event_delegate(true);
            }
		}
		else
		{
		    Slog.Log("GoopManager: sending event immediately: " + event_name);
			// The delegate is handed to Goop together with the platform event id.
			m_goop.send_event(event_info.event_id, payload, event_delegate);
		}
	}

    public void mbws_check_word(string word, string uid, Goop.ResponseDelegate response_delegate)
    {
        m_goop.mbws_check_word(word, uid, response_delegate);
    }

    public void set_ios_push_token(string token)
    {
        m_goop.set_ios_push_token(token);
    }

	/// <summary>
	/// Persists the player name and both queues. The constructor deletes the stored copy after
	/// loading it, so queued events only survive a restart if flush runs again afterwards.
	/// </summary>
	public void flush()
	{
		Slog.Log("GoopManager: writing cached data...");
		save_data_to_cache();
	}

	// You don't have to use every project sku you have on your title
	private static string[] get_all_project_sku_ids()
	{
		// The order here sets the slot order of every per-SKU array built by the cross-platform
		// lookups.
		string[] project_sku_ids =
		{
			"PROJECT_SKU_ID_IOS", // goop_kw_ios
            "PROJECT_SKU_ID_ANDROID", // goop_kw_android
            "PROJECT_SKU_ID_3DS", // goop_kw_3ds
            "PROJECT_SKU_ID_WEB", // goop_kw_web
		};

		return project_sku_ids;
	}

	/// <summary>
	/// Layout: int version, string player name, int normal count followed by (event id, payload)
	/// pairs, then int spam count followed by pairs; BinaryWriter writes length-prefixed strings.
	/// The bytes are Base64-encoded, then encoded with the queue salt and stored under the queue
	/// key.
	/// </summary>
	private void save_data_to_cache()
	{
		string cache_string = null;
		using (MemoryStream stream = new MemoryStream())
		{
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(VERSION);
			
			writer.Write(m_player_name);
			
			writer.Write(m_event_queue.Count);
			foreach(QueueItem queue_item in m_event_queue)
			{
				writer.Write(queue_item.event_id);
				writer.Write(queue_item.payload);
			}
			
			writer.Write(m_spam_event_queue.Count);
			foreach(QueueItem queue_item in m_spam_event_queue)
			{
				writer.Write(queue_item.event_id);
				writer.Write(queue_item.payload);
			}
			
			writer.Flush();
			
			// GetBuffer returns the whole internal buffer, which can be larger than the written
			// length, so exactly Length bytes are copied before encoding.
			int size = (int)stream.Length;
			byte[] bytes = new byte[size];
			Array.Copy(stream.GetBuffer(), bytes, size);
			
			cache_string = Convert.ToBase64String(bytes);
		}

		string enc_cache_string = Security.Encode(cache_string, QUEUE_SALT);
		PlayerPrefs.SetString(PLAYER_PREFS_EVENT_QUEUE_KEY, enc_cache_string);
	}

    /// <summary>
    /// Both queues are created first so they exist even when nothing is cached or decoding fails.
    /// </summary>
    private void load_cached_data()
    {
		m_event_queue = new Queue<QueueItem>();
        m_spam_event_queue = new Queue<QueueItem>();
        
        string enc_cached_string = PlayerPrefs.GetString(PLAYER_PREFS_EVENT_QUEUE_KEY, string.Empty);
        if(enc_cached_string != string.Empty)
		{
            string cached_string = Security.Decode(enc_cached_string, QUEUE_SALT);
            if(cached_string != null)
			{
				byte[] bytes = Convert.FromBase64String(cached_string);

				using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
				{
					// Version 2 reads the full layout; version 1 has no player name and is read by
					// load_queues_v1; any other version leaves the queues empty.
					int ver = reader.ReadInt32();				

					if(ver == VERSION)
					{
						m_player_name = reader.ReadString();
						int event_count = reader.ReadInt32();
						
						for (int i = 0; i < event_count; i++)
						{
							QueueItem queue_item = new QueueItem();
							queue_item.event_id = reader.ReadString();
							queue_item.payload = reader.ReadString();
							m_event_queue.Enqueue(queue_item);
						}
						
						int spam_event_count = reader.ReadInt32();
						
						for (int i = 0; i < spam_event_count; i++)
						{
							QueueItem queue_item = new QueueItem();
							queue_item.event_id = reader.ReadString();
							queue_item.payload = reader.ReadString();
							m_spam_event_queue.Enqueue(queue_item);
						}
					}
					else if(ver == 1)
					{
						load_queues_v1(reader);
					}
					else
					{
						Slog.LogWarning("GoopManager: could not load queues with version: " + ver);
					}
				}
			}
			else
			{
				Slog.LogWarning("GoopManager: error decoding queue");
			}
            
            // Runs whether or not the blob was read, so an unreadable or unknown-version cache is
            // discarded too.
            PlayerPrefs.DeleteKey(PLAYER_PREFS_EVENT_QUEUE_KEY);
		}
	}

	/// <summary>
	/// Reads the version-1 layout, which has the same two queue sections as version 2 but no player
	/// name, and then removes the separate "eltero_goop_player_name" key if it exists.
	/// </summary>
	private void load_queues_v1(BinaryReader reader)
	{
		m_event_queue = new Queue<QueueItem>();
		m_spam_event_queue = new Queue<QueueItem>();
		int event_count = reader.ReadInt32();
		for (int i = 0; i < event_count; i++)
		{
			QueueItem queue_item = new QueueItem();
			queue_item.event_id = reader.ReadString();
			queue_item.payload = reader.ReadString();
			m_event_queue.Enqueue(queue_item);
		}
		
		int spam_event_count = reader.ReadInt32();
		
		for (int i = 0; i < spam_event_count; i++)
		{
			QueueItem queue_item = new QueueItem();
			queue_item.event_id = reader.ReadString();
			queue_item.payload = reader.ReadString();
			m_spam_event_queue.Enqueue(queue_item);
		}

        // this is a super hack to get rid of an old id, that used to be here because we had to use 
        // deviceuniqueidentifier. We don't use that anymore so get rid of that id when we fall
        // back to load from v1
        if(PlayerPrefs.HasKey("eltero_goop_player_name"))
        {
            Slog.Log("GoopManager: detected old id, removing...");
            PlayerPrefs.DeleteKey("eltero_goop_player_name");
            PlayerPrefs.DeleteKey("eltero_goop_player_name");
        }
	}
    
    /// <summary>
    /// event_id holds the platform event id from config rather than the logical event name.
    /// </summary>
    struct QueueItem
    {
        public string payload;
        public string event_id;
    }

    /// <summary>
    /// Normal and Spam pick the queue used when sending is not possible; NoQueue events are always
    /// sent immediately.
    /// </summary>
    enum EventQueuePriority
    {
        Normal,
        Spam,
        NoQueue
    }

    struct EventInfo
    {
        public EventQueuePriority queue_priority;
        public string event_id;
    }

    /// <summary>
    /// Does nothing while the client is busy. It logs in with the player name if one is set,
    /// otherwise with the device identifier, and clears the refreshing flag in the callback whether
    /// or not a session id came back.
    /// </summary>
    private void create_session()
    {
        if(!busy)
        {
			m_refreshing_session = true;
            string player_id = (m_player_name != string.Empty) ? m_player_name : SystemInfo.deviceUniqueIdentifier;
            Slog.Log("GoopManager: creating session with id: " + player_id);

            m_goop.create_session(m_sku_id, player_id, locale, delegate(string session_id) 
                {
                    if (session_id != null)
                    {
                        Slog.Log("Session ID: " + m_goop.session_id);
                        Slog.Log("Player ID: " + m_goop.player_id);
                        Slog.Log("Player Platform ID: " + m_goop.player_platform_uid);
                    }
                    else
                    {
                        Slog.Log("Goop failed to create a session");
                    }

					m_refreshing_session = false;
                });
        }
    }
    
    /// <summary>
    /// Requests up to 20 blobs matching the pattern in reverse order, picks one uniformly at random
    /// (Range with int arguments excludes the maximum, so with 20 blobs the index is 0 to 19), then
    /// fetches that blob's data in a second request. The delegate gets null on any failure or when
    /// nothing matches.
    /// </summary>
    public void get_ghost_with_blob_pattern(string blob_pattern, ReceiveGhostDelegate ghost_delegate)
    {
        m_goop.get_blobs_matching(delegate(Hashtable result) 
            { 
                if(Goop.is_goop_success(result) && result["Blobs"] != null)
                {
                    ArrayList blobs = result["Blobs"] as ArrayList;

                    if(blobs.Count == 0)
                    {
                        Slog.Log("No Goop Ghosts found matching index " + blob_pattern);
                        ghost_delegate(null);
                        return;
                    }

                    // pick a random blob:
                    int ind = UnityEngine.Random.Range(0, blobs.Count);
                    Hashtable blob = blobs[ind] as Hashtable;
                    string blob_id = (string)blob["blob_id"];

                    get_blob(delegate(Hashtable blob_reponse)
                    {
                        if(blob_reponse != null && blob_reponse["Blob"] != null)
                        {
                            var blob_data = blob_reponse["Blob"] as Hashtable;					
                            ghost_delegate((string) blob_data["blob_data"]);
                        }
                        else
                        {
                            Slog.Log("Goop error pulling ghost blob");
                            ghost_delegate(null);
                        }
                    }, blob_id);
                }
                else
                {
                    ghost_delegate(null);
                }
            }, 
            blob_pattern, 
            20,
            null, 
            true);
    }

    /// <summary>
    /// Always returns exactly five entries, filling the unused ones with an empty index and
    /// order_by. indexes must have at most five items, and order_bys, when given, must be at least
    /// as long as indexes.
    /// </summary>
    private static Hashtable[] create_blob_indexes(string[] indexes, string[] order_bys = null)
    {
        // you must send 5 indexes, so populate the array with empty entries:
        Hashtable[] indexes_payload = new Hashtable[5];
        for(int i = 0; i < indexes.Length; i++)
        {
            Hashtable index = new Hashtable();
            index.Add("index", indexes[i]);
            index.Add("order_by", order_bys != null ? order_bys[i] : string.Empty);
            indexes_payload[i] = index;
        }
        for(int i = indexes.Length; i < 5; i++)
		{
            Hashtable index = new Hashtable();
            index.Add("index", string.Empty);
            index.Add("order_by", string.Empty);
            indexes_payload[i] = index;
		}

        return indexes_payload;
    }

    private static string create_ghost_per_car_index(string car_id, string track_id)
    {
        return "ghosts.v5.car." + track_id + "." + car_id;
    }

	private static string create_ghost_per_car_type_index(CarResourceManager.VehicleClass vehicle_class, string track_id)
	{
		return "ghosts.v5.car_type." + track_id + "." + vehicle_class.ToString();
	}

    private static string create_ghost_per_track_index(string track_id)
    {
        return "ghosts.v5.track." + track_id;
    }

	/// <summary>
	/// For example mode "competition" and track "t1" give "competition_t1".
	/// </summary>
	private static string create_mode_track_id(string track_id, string mode_str)
	{
		return mode_str + "_" + track_id;
	}

	/// <summary>
	/// Null when no language is assigned; ZF is reported as ZH, and the enum name is lower-cased,
	/// so ZF becomes "zh".
	/// </summary>
	private static string locale 
    {
        get 
        {
            LanguageCode code = Language.CurrentLanguage();
            if(code == LanguageCode.Unassigned)
            {
                return null;
            }
            if(code == LanguageCode.ZF)
            {
                code = LanguageCode.ZH;
            }
            return code.ToString().ToLower();
        } 
    }

	public static string hack_get_mrs_user_name()
	{
		return CalvirelRegistrationSystem.UserName;
	}

	/// <summary>
	/// Comes from the in-memory settings once they are available (an empty string if the key is
	/// absent), otherwise from PlayerPrefs; with neither, it logs an error and returns null.
	/// </summary>
	public string car_asset_url()
	{	
        return get_from_title_settings_or_cache(CAR_ASSET_URL_KEY);
	}

	public string track_asset_url()
	{
        return get_from_title_settings_or_cache(TRACK_ASSET_URL_KEY);
	}

	public string translations_url()
	{
        return get_from_title_settings_or_cache(TRANSLATIONS_URL_KEY);
	}

	/// <summary>
	/// Returns 0 when the value is missing, empty or not a valid int; for example "3" gives 3.
	/// </summary>
	public int active_challenges()
	{
        string data = get_from_title_settings_or_cache(ACTIVE_CHALLENGES_KEY);
        if(string.IsNullOrEmpty(data)) return 0;

        try
        {
            return Convert.ToInt32(data);    
        }
        catch(Exception)
        {
            return 0;
        }
	}

	/// <summary>
	/// Checks only the PlayerPrefs fallback, not the in-memory title settings.
	/// </summary>
	public bool is_car_asset_url_cached()
	{
		return PlayerPrefs.HasKey(CAR_ASSET_URL_KEY);
	}

	public bool is_track_asset_url_cached()
	{
		return PlayerPrefs.HasKey(TRACK_ASSET_URL_KEY);
	}

	public bool is_translations_url_cached()
	{
		return PlayerPrefs.HasKey(TRANSLATIONS_URL_KEY);
	}

	/// <summary>
	/// Writes a non-empty value to PlayerPrefs; an empty value deletes the key only when reset is
	/// set, and otherwise keeps the older value. It does not save, so the caller has to call
	/// PlayerPrefs.Save.
	/// </summary>
	private void set_cache_from_title_settings(string key, bool reset = false)
	{
		string data = get_title_setting_str(key, string.Empty);
		if(!string.IsNullOrEmpty(data))
		{
			PlayerPrefs.SetString(key, data);
		}
		else if(reset)
		{
			PlayerPrefs.DeleteKey(key);
		}
	}

    /// <summary>
    /// Once a refresh has succeeded, PlayerPrefs is no longer consulted, even for keys that are
    /// missing from the settings.
    /// </summary>
    private string get_from_title_settings_or_cache(string key)
    {
        if(are_title_settings_available)
        {
			return get_title_setting_str(key, string.Empty);
		}
		else if(PlayerPrefs.HasKey(key))
		{
			return PlayerPrefs.GetString(key);
		}
        else
		{
            Debug.LogError("Can't get " + key + " title setting from Goop");
            return null;
        }
    }
}
