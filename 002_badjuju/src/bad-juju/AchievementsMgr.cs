/*
 * Static calls reach one instance made lazily; its constructor reads the achievement and
 * leaderboard names from config, restores the completed names from UserData and picks the platform
 * implementation. An achievement's or leaderboard's number for the platform is its index in
 * m_names or m_leaderboards. Completions go into m_completed at once but are posted only while the
 * platform is logged in; the rest reach it through OnLogin's replay. They outlast the session only
 * once SaveState has written them.
 */
namespace eltero
{
    using System.Collections.Generic;

    /// <summary>
    /// achievements and leaderboards on the platform's service: names from the config
    /// (achievementsMgr/achievements/achievement, achievementsMgr/leaderboards/leaderboard), numbered in config order
    /// for the platform implementation. Completed achievements are kept (SaveState) and reported again at each login.
    /// </summary>
    public class AchievementsMgr
    {
        /// <summary>
        /// Holds the completed names joined by commas: written by SaveState, split again by the
        /// constructor.
        /// </summary>
        const string USER_DATA_KEY = "eltero_achievements";

        public class AchievementInfo
        {
            public string name;
            public string displayName;
            public int coins;
        }

        /// <summary>
        /// what one platform's achievement service does
        /// </summary>
        public abstract class IPlatformImplementation
        {
            public delegate void PostDelegate(bool success);

            /// <summary>
            /// told whether an achievement / a leaderboard score reached the service
            /// </summary>
            public PostDelegate AchievementPost;
            public PostDelegate LeaderboardPost;

            /// <summary>
            /// implementations call this when a login attempt ends
            /// </summary>
            protected void OnLogin(bool success)
            {
                Slog.Log("AchievementsMgr: login " + (success ? "succeeded" : "failed"));
                if (success)
                {
                    // Every recorded completion is posted again by number, those already posted
                    // included; a failed login posts nothing.
                    foreach (string name in s_instance.m_completed)
                    {
                        SetAchievementCompleted(s_instance.m_names.IndexOf(name));
                    }
                }
            }

            public abstract void Init(Config config);
            public abstract bool IsLoggedIn { get; }
            public abstract void Login();
            public abstract void clear(bool resetAccounts);
            public abstract string UserID { get; }
            public abstract string UserDisplayName { get; }
            public abstract void SetAchievementCompleted(int achievementNumber);
            public abstract int GetAchievementPoints(int achievementNumber);
            public abstract void ViewAchievements();
            public abstract void UpdateLeaderboardScore(int leaderboardNumber, int score);
            public abstract void ViewLeaderboards();
            public abstract bool hasOwnAchievementPopup();
            public abstract bool hasOwnLeaderboardPopup();
        }

        static AchievementsMgr s_instance;

        IPlatformImplementation m_platform;
        /// <summary>
        /// Config order; the position is the number handed to the platform, so reordering the
        /// config renumbers the achievements.
        /// </summary>
        List<string> m_names = new List<string>();
        Dictionary<string, AchievementInfo> m_infos = new Dictionary<string, AchievementInfo>();
        List<string> m_leaderboards = new List<string>();
        /// <summary>
        /// Only names found in m_infos; SetAchievementCompleted adds a name only if it is absent.
        /// </summary>
        List<string> m_completed = new List<string>();

        AchievementsMgr()
        {
            Config config = Config.GetRootConfig("achievementsMgr");
            foreach (Config sub in config.GetSubConfig("achievements").GetSubConfigs("achievement"))
            {
                AchievementInfo info = new AchievementInfo();
                info.name = sub.Name;
                info.displayName = sub.GetString("displayName");
                info.coins = sub.GetInt("coins");
                m_names.Add(info.name);
                m_infos[info.name] = info;
            }
            foreach (Config sub in config.GetSubConfig("leaderboards").GetSubConfigs("leaderboard"))
            {
                m_leaderboards.Add(sub.Name);
            }
            // Only names still in the config are kept: a saved "a,b" with only a configured
            // restores just a.
            foreach (string name in UserData.GetString(USER_DATA_KEY).Split(','))
            {
                if (m_infos.ContainsKey(name))
                {
                    m_completed.Add(name);
                }
            }

            // Only HWConfig.webplayer chooses; any other build gets AchievementsMgr_Null.
            m_platform = HWConfig.webplayer ? (IPlatformImplementation)new AchievementsMgr_Webplayer() : new AchievementsMgr_Null();
            m_platform.AchievementPost = delegate(bool ok) { Slog.Log("AchievementsMgr: achievement posted: " + ok); };
            m_platform.LeaderboardPost = delegate(bool ok) { Slog.Log("AchievementsMgr: leaderboard score posted: " + ok); };
            // The post callbacks are set before Init, so they are in place whenever the
            // implementation first uses them.
            m_platform.Init(config);
        }

        public static void InitSingleton()
        {
            // Repeated calls keep the first instance.
            if (s_instance == null)
            {
                s_instance = new AchievementsMgr();
            }
        }

        static AchievementsMgr instance
        {
            get
            {
                InitSingleton();
                return s_instance;
            }
        }

        public static void Login()
        {
            instance.m_platform.Login();
        }

        /// <summary>
        /// keeps the completed achievements in UserData
        /// </summary>
        public static void SaveState()
        {
            UserData.SetString(USER_DATA_KEY, string.Join(",", instance.m_completed.ToArray()));
        }

        public static void SetAchievementCompleted(string name)
        {
            AchievementsMgr mgr = instance;
            // Unknown names are logged and ignored, so they never reach the platform.
            if (!mgr.m_infos.ContainsKey(name))
            {
                Slog.LogWarning("AchievementsMgr: no achievement named " + name);
                return;
            }
            // A repeated completion posts nothing more.
            if (mgr.m_completed.Contains(name))
            {
                return;
            }
            // Recorded even when logged out, so the next successful login posts it.
            mgr.m_completed.Add(name);
            if (mgr.m_platform.IsLoggedIn)
            {
                mgr.m_platform.SetAchievementCompleted(mgr.m_names.IndexOf(name));
            }
        }

        public static void UpdateLeaderboardScore(string name, int score)
        {
            AchievementsMgr mgr = instance;
            int number = mgr.m_leaderboards.IndexOf(name);
            if (number < 0)
            {
                Slog.LogWarning("AchievementsMgr: no leaderboard named " + name);
                return;
            }
            // Unlike achievements, a score given while logged out is dropped, not kept for the
            // next login.
            if (mgr.m_platform.IsLoggedIn)
            {
                mgr.m_platform.UpdateLeaderboardScore(number, score);
            }
        }

        /// <summary>
        /// the achievement names, in config order
        /// </summary>
        public static string[] GetAchievementsList()
        {
            // A new array, so callers cannot change m_names through it.
            return instance.m_names.ToArray();
        }

        public static AchievementInfo GetAchievementInfo(string name)
        {
            // An unknown name throws KeyNotFoundException, where SetAchievementCompleted only
            // warns.
            return instance.m_infos[name];
        }
    }
}
