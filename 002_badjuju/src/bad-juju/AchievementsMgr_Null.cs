namespace eltero
{
    /// <summary>
    /// This is a Null implementation of the AchievementsMgr Platform Implementation. Null meaning that
    /// it does the bare minimum to fulfill the required functionality without causing unusable extra strain on
    /// the device. (or for your debug convenience).
    /// </summary>
    public class AchievementsMgr_Null : AchievementsMgr.IPlatformImplementation
    {
        private bool mIsConnected;
        public AchievementsMgr_Null()
            : base()
        {
        }

        #region Implementation of AchievementMgr.IPlatformImplementation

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
            get { return null; }
        }
        /// <summary>
        /// Gets the display name of the player associated
        /// with the account currently logged in.
        /// Returns null if nobody is logged in.
        /// </summary>
        public override string UserDisplayName
        {
            get { return null; }
        }

        /// <summary>
        /// Unlocks an achievement.
        /// </summary>
        /// <param name="achievementNumber"></param>
        public override void SetAchievementCompleted(int achievementNumber)
        {
            if (AchievementPost != null)
                AchievementPost(true);
        }

        /// <summary>
        /// Gets the points awarded for completing the achievement.
        /// Return zero if the achievement does not exist
        /// </summary>
        /// <param name="achievementNumber"></param>
        /// <returns></returns>
        public override int GetAchievementPoints(int achievementNumber)
        {
            return 0;
        }

        /// <summary>
        /// Brings up native view of achievements.
        /// </summary>
        public override void ViewAchievements()
        {
        }

        /// <summary>
        /// Posts to the leaderboard.
        /// </summary>
        /// <param name="leaderboardNumber"></param>
        /// <param name="score"></param>
        public override void UpdateLeaderboardScore(int leaderboardNumber, int score)
        {
            if (LeaderboardPost != null)
                LeaderboardPost(true);
        }

        /// <summary>
        /// Brings up native view of leaderboards.
        /// </summary>
        public override void ViewLeaderboards()
        {
        }

        public override bool hasOwnAchievementPopup()
        {
            return false;
        }

        public override bool hasOwnLeaderboardPopup()
        {
            return false;
        }

        #endregion Implementation of AchievementMgr.IPlatformImplementation
    }
}
