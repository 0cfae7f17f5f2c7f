/*
 * Drives background synchronisation with a remote service from one persistent scene object,
 * running at most one remote operation at a time. A coroutine loop started by Initialize checks
 * each frame, in fixed priority order, for a session refresh, a save upload, a player data
 * refresh, a queued event, or periodic title refresh and ping, and flushes dirty progress locally
 * at most every three seconds. Login, logout and player data fetches set a shared lock that stops
 * the loop from starting anything while they run. Pausing the app flushes local state, and
 * resuming schedules a player data refresh.
 */
using UnityEngine;
using System;
using System.Collections;
using Newtonsoft.Json;
using eltero;

public class GoopDriver : MonoBehaviour
{
    public delegate void OnProgressLoaded();
    public delegate void OnFinished();

    private enum PlayerDataRefreshType
    {
        no,
        most_recent,
        force_if_avail,
        force_or_reset
    }

    /// <summary>
    /// Set in Awake; the static login, logout and Initialize calls act through it, so they need
    /// Awake to have run.
    /// </summary>
    private static GoopDriver m_goop_driver = null;

    public static event OnProgressLoaded progress_loaded_event;

    bool m_paused = false;

    // Deferred operations
    bool m_should_refresh_player_data = false;
    bool m_should_refresh_session = false;
    bool m_should_save_player_data = false;

    /// <summary>
    /// Poll and timer fields below hold Unix-timestamp seconds; zero is always in the past.
    /// </summary>
    uint m_next_goop_poll = 0; // poll immediately

    uint m_next_ping = 0; // ping immediately

    uint m_next_title_refresh = 0;

    uint m_next_progress_flush = 0;

    /// <summary>
    /// While set, goop_loop starts no operations and skips local flushing; held by login, logout
    /// and get_player_data_from_goop.
    /// </summary>
    bool m_locked = false;

    bool m_refreshing_player_data = false;

    public static void login(string username, OnFinished on_finished_delegate = null)
    {
        if (m_goop_driver != null)
        {
            m_goop_driver.StartCoroutine(m_goop_driver.login_internal(username, on_finished_delegate));
        }
    }

    public static void logout(OnFinished on_finished_delegate = null)
    {
        if (m_goop_driver != null)
        {
            m_goop_driver.StartCoroutine(m_goop_driver.logout_internal(on_finished_delegate));
        }
    }

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        m_goop_driver = this;
    }

    void Update()
    {
    }

    /// <summary>
    /// Must follow Awake, since m_goop_driver is dereferenced without a check.
    /// </summary>
    public static void Initialize()
    {
        m_goop_driver.Init();
    }

    void Init()
    {
        eltero.AchievementsMgr.InitSingleton();
        eltero.AchievementsMgr.Login();

        StartCoroutine(goop_loop());
    }

    void OnDestroy()
    {
        m_goop_driver = null;
    }

    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            flush_local();
            m_paused = true;
        }
        else
        {
            m_paused = false;
            m_should_refresh_player_data = true;
        }
    }

    IEnumerator goop_loop()
    {
        GoopManager.instance.boot_event(null);

        // Each branch below starts at most one request, relying on GoopManager.busy to hold off
        // the next until it completes.
        while (true)
        {
            if (m_paused)
            {
                // While paused each pass first waits five seconds, slowing the loop without
                // stopping it.
                yield return new WaitForSeconds(5f);
            }
            if (!m_locked)
            {
                uint now = Util.unix_timestamp();
                if (now >= m_next_goop_poll && !GoopManager.instance.busy) // only one ongoing operation at a time
                {
                    if (Application.internetReachability != NetworkReachability.NotReachable)
                    {
                        // Session refresh has top priority because the later requests presumably
                        // need a live session; the flag is cleared before the call so it is
                        // attempted once.
                        if (!GoopManager.instance.has_session || m_should_refresh_session)
                        {
                            eltero.Slog.Log("GoopDriver: starting session refresh...");
                            m_should_refresh_session = false;
                            GoopManager.instance.refresh_session();
                        }
                        else if (m_should_save_player_data)
                        {
                            m_should_save_player_data = false;

                            // Only send save data if we have a first party ID, otherwise we shouldn't be using
                            // ranked storage in the first place.
                            if (GoopManager.instance.has_first_party_id)
                            {
                                eltero.Slog.Log("GoopDriver: player save data...");
                                GoopManager.instance.send_player_save_data(Progress.serialize(), null);
                            }
                            else
                            {
                                eltero.Slog.Log("GoopDriver: skipping player save data, no first party ID");
                            }
                        }
                        else if (m_should_refresh_player_data)
                        {
                            eltero.Slog.Log("GoopDriver: refreshing player data in loop");
                            m_should_refresh_player_data = false;
                            StartCoroutine(get_player_data_from_goop(PlayerDataRefreshType.most_recent));
                        }
                        else if (GoopManager.instance.has_queued_events)
                        {
                            eltero.Slog.Log("GoopDriver: processing next queued event");
                            GoopManager.instance.process_next_queued_event();
                        }
                        else
                        {
                            // Idle branch: title settings every 300 s and a ping every 30 s, each
                            // timed independently.
                            if (now > m_next_title_refresh)
                            {
                                GoopManager.instance.refresh_title_settings();
                                m_next_title_refresh = now+300; // Refresh title settings every five minutes
                            }
                            if (now > m_next_ping)
                            {
                                GoopManager.instance.ping_session();
                                m_next_ping = now+30; // Update session every 30 seconds
                            }
                        }

                        // Reset so the next frame may poll again as soon as GoopManager is no
                        // longer busy.
                        m_next_goop_poll = 0;
                    }
                    else
                    {
                        // Offline: mark the session for refresh on reconnect and back off 10
                        // seconds.
                        m_should_refresh_session = true;
                        m_next_goop_poll = now+10;
                    }
                }

                // Local flush is throttled to once every 3 seconds while progress is dirty, and
                // each flush queues a remote save for the next poll.
                if (Progress.dirty && now >= m_next_progress_flush)
                {
                    flush_local();
                    m_should_save_player_data = true;
                    m_next_progress_flush = now+3u;
                }
            }

            yield return null;
        }
    }

    IEnumerator get_player_data_from_goop(PlayerDataRefreshType player_data_refresh_type)
    {
        // The previous lock state is restored at the end, so when called from login_internal,
        // which already holds the lock, it stays locked until login finishes.
        bool was_locked = m_locked;
        m_locked = true;

        // Player save data requires first party ID, otherwise we should not be using ranked storage.
        if (GoopManager.instance.has_first_party_id)
        {
            eltero.Slog.Log("GoopDriver: checking for player data...");
            string[] player_platform_datas = null;
            GoopManager.instance.get_platform_agnostic_player_save_data((string[] result) => { player_platform_datas = result; });

            // The result arrives through the callback; waiting until busy clears lets the callback
            // fill player_platform_datas, which stays null if nothing came back.
            while (GoopManager.instance.busy)
            {
                yield return null;
            }

            bool has_set_data = false;

            // Only force_or_reset wipes local progress before merging; the other refresh types
            // merge cloud data into existing progress.
            if (player_data_refresh_type == PlayerDataRefreshType.force_or_reset)
            {
                Progress.reset(false);
                has_set_data = true;
            }

            if (player_platform_datas != null)
            {
                eltero.Slog.Log("GoopDriver: Attempting reset of player data with cloud data");
                foreach(string player_data in player_platform_datas)
                {
                    eltero.Slog.Log("GoopDriver: merging: ");
                    eltero.Slog.Log(player_data);
                    Progress.merge_state_from_json(player_data);
                    has_set_data = true;
                }
            }

            RewardsLogic.hack_fix_for_crashed_out_achievement();

            // Listeners are notified only when progress was actually reset or merged.
            if (progress_loaded_event != null && has_set_data)
            {
                progress_loaded_event();
            }
        }
        else
        {
            eltero.Slog.Log("GoopDriver: not checking for player data, no first party ID...");
        }

        m_locked = was_locked;
    }

    IEnumerator login_internal(string username, OnFinished on_finished_delegate)
    {
        // Logging in as the current player skips all work but still invokes the callback.
        if (username != GoopManager.instance.player_name)
        {
            while (GoopManager.instance.busy || m_locked)
            {
                yield return null;
            }

            m_locked = true;

            // Chosen before the login changes, from whether a first party ID is present at this
            // point.
            PlayerDataRefreshType refresh_type = GoopManager.instance.has_first_party_id ?
                PlayerDataRefreshType.force_or_reset :
                PlayerDataRefreshType.force_if_avail;

            GoopManager.instance.set_calvirel_login(username);
            GoopManager.instance.refresh_session();

            while (GoopManager.instance.busy)
            {
                yield return null;
            }

            // Player data is fetched only when the refresh produced a session; the lock is
            // released either way.
            if (GoopManager.instance.has_session)
            {
                yield return StartCoroutine(get_player_data_from_goop(refresh_type));
            }

            m_locked = false;
            eltero.Slog.Log("GoopDriver: finished logging in.");
        }

        if (on_finished_delegate != null)
        {
            on_finished_delegate();
        }
    }

    /// <summary>
    /// Waits for any running operation, then clears progress, local user data and service state
    /// under the lock so the loop cannot interleave requests.
    /// </summary>
    IEnumerator logout_internal(OnFinished on_finished_delegate)
    {
        while (GoopManager.instance.busy || m_locked)
        {
            yield return null;
        }

        m_locked = true;
        Progress.reset(true);
        eltero.UserData.DeleteAll();
        GoopManager.instance.reset();
        m_locked = false;

        eltero.Slog.Log("GoopDriver: finished logging out.");

        if (on_finished_delegate != null)
        {
            on_finished_delegate();
        }
    }

    /// <summary>
    /// Persists achievements, progress, service state and user data locally; used on pause and on
    /// each throttled progress flush.
    /// </summary>
    void flush_local()
    {
        eltero.Slog.Log("GoopDriver: flushing");
        eltero.AchievementsMgr.SaveState();
        Progress.flush();
        GoopManager.instance.flush();
        eltero.UserData.Flush();
    }
}
