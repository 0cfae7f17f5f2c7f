namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// This is a WebPlayer implementation of the AchievementsMgr Platform Implementation.
    /// </summary>
    public class AchievementsMgr_Webplayer : AchievementsMgr.IPlatformImplementation
    {
        /// <summary>
        /// Only Login sets this, and nothing in this class sets it back to false, so clear leaves
        /// the player logged in.
        /// </summary>
        private bool mIsConnected;
        private string mAppName;
        private string mAppKey;
        private string mAppSecret;
        private string mAppId;

        private int[] mAchievementIds;
        private int[] mAchievementPoints;
        private string[] mLeaderboardIds;

        #region Implementation of AchievementMgr.IPlatformImplementation

        public AchievementsMgr_Webplayer()
            : base()
        {

        }

        /// <summary>
        /// Init platform specific implementation.
        /// </summary>
        /// <param name="config"></param>
        public override void Init(Config config)
        {

        }

        /// <summary>
        /// Checks if player is currently logged in.
        /// </summary>
        public override bool IsLoggedIn
        {
            get { return mIsConnected; }
        }

        /// <summary>
        /// Logs the player in.
        /// </summary>
        public override void Login()
        {
            // The flag is set before OnLogin so that any handler reading IsLoggedIn during the
            // callback already sees true. Login always reports success here.
            mIsConnected = true;
            OnLogin(true);
        }

        /// <summary>
        /// Clears the currently logged in accounts.
        /// </summary>
        /// <param name="resetAccounts">Reset all associated accounts.</param>
        public override void clear(bool resetAccounts)
        {
        }

        /// <summary>
        /// Gets the unique identifier of the player associated
        /// with the account currently logged in.
        /// Returns null if nobody is logged in.
        /// </summary>
        public override string UserID
        {
            // Always null, even after Login has reported success.
            get { return null; }
        }
        /// <summary>
        /// Gets the display name of the player associated
        /// with the account currently logged in.
        /// Returns null if nobody is logged in.
        /// </summary>
        public override string UserDisplayName
        {
            // Always null, even after Login has reported success.
            get { return null; }
        }

        /// <summary>
        /// Unlocks an achievement. 
        /// </summary>
        /// <param name="achievementNumber">Achievement number.</param>
        public override void SetAchievementCompleted(int achievementNumber)
        {
            Debug.Log("Achievement: " + achievementNumber);
            // No service is contacted, yet listeners are always told the post succeeded. The null
            // check covers the case where nothing is subscribed.
            if (AchievementPost != null)
                AchievementPost(true);
        }
        /// <summary>
        /// Always 0, whatever the achievement number.
        /// </summary>
        public override int GetAchievementPoints(int achievementNumber)
        {
            return 0;
        }

        /// <summary>
        /// Brings up native view of achievements.
        /// </summary>
        public override void ViewAchievements()
        {
            Debug.Log("You should see your achievements");
        }

        /// <summary>
        /// Posts to the leaderboard.
        /// </summary>
        /// <param name="leaderboardNumber">Leaderboard number.</param>
        /// <param name="score"></param>
        public override void UpdateLeaderboardScore(int leaderboardNumber, int score)
        {
            // The score and leaderboard number are ignored, and listeners are always told the post
            // succeeded.
            if (LeaderboardPost != null)
                LeaderboardPost(true);
        }

        /// <summary>
        /// Brings up native view of leaderboards. 
        /// </summary>
        public override void ViewLeaderboards()
        {

        }


        /// <summary>
        /// Reports that this platform shows no achievement popup of its own.
        /// </summary>
        public override bool hasOwnAchievementPopup()
        {
            return false;
        }

        /// <summary>
        /// Reports that this platform shows no leaderboard popup of its own.
        /// </summary>
        public override bool hasOwnLeaderboardPopup()
        {
            return false;
        }

        #endregion Implementation of AchievementMgr.IPlatformImplementation
    }
}
