// Unlocks (jobs 9, 10, 14, 15, 16): a car by keycode or QR scan, the environment and track choice, the challenge
// pages, the Fast Four race for a locked car and Mission Madness, driven through the Player's main scene.
using System.Linq;
using UnityEngine;
using Xunit;
using static TestWorld;

public class UnlockTests
{
	// the main menu of a new device, the tutorial skipped; logged: as a player who has an account (challenges need one)
	static NavCtrl Menu(bool logged = false)
	{
		NavCtrl nav = TestWorld.StartGame();
		Type("click MotdCloseButton");
		Type("click TutorialSkip");
		// Set directly, not through the registration screens.
		if (logged) CalvirelRegistrationSystem.ForceSetUserName("TurboRacer7");
		return nav;
	}

	[Fact]
	public void KeycodesAndQrScansUnlockCarsPayCoinsAndAnswerOwnedOrWrongCodes()
	{
		NavCtrl nav = Menu();
		Type("click MainCollectButton");
		int coins = Coins;
		Keycode("bfc51"); // an S16 car: 1000 coins, its S16 bonus, the first-scan achievements
		Assert.True(Progress.car_state("BFC51").scanned);
		Assert.Equal(coins + 1000 + 500 + 150, Coins);
		Assert.Equal("Ferrari F12 Berlinetta", Text("textCarName"));
		// The event reaches the server asynchronously, so frames run until it arrives.
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("vehicle_unlock").Count == 1));
		Type("click CarRewardCloseButton");
		Assert.Equal("garage", nav.CurrentScreen());
		Assert.True(nav.s16NotificationOverlay.activeSelf);
		Type("click S16Close");

		// the same car again, then a code of no car
		Type("click TopNavLeftButton");
		Assert.Equal("collect", nav.CurrentScreen());
		// Taken before the failed codes and reused for the QR payout; that holds only because
		// failed codes pay nothing.
		coins = Coins;
		// Upper case this time, and it still counts as the same car.
		Keycode("BFC51");
		Assert.Equal("You already have this car!", Text("collectedCarFailureText"));
		Type("click CollectFailureTryAgainButton");
		Keycode("nonsense");
		Assert.Equal("That code doesn't match any car.", Text("collectedCarFailureText"));
		Assert.Equal(coins, Coins);

		// a QR scan: the help animation plays, then the scanner opens and answers with the pack's URL
		Type("click CollectCloseButton");
		Type("click MainCollectButton");
		Type("click CollectQrCodeButton");
		// The help animation plays first; this allows up to five seconds of game time for the
		// scanner to open.
		Assert.True(TestWorld.RunUntil(() => EasyCodeScanner.scanning, 5f));
		Type("scan http://g.augme.com/5012");
		Assert.True(Progress.car_state("BFF51").scanned);
		Assert.Equal(coins + 1000 + 750 + 50, Coins); // and raceway_scans_1
		Assert.Equal("Whip Creamer II", Text("textCarName"));
	}

	[Fact]
	public void TracksShowLocksAndStarsALockedOneExplainsAndAnUnlockedOneAsksForControlsThenRaces()
	{
		NavCtrl nav = Menu();
		Progress.TrackState won = Progress.track_state("city_easy_001");
		// Stored before the menus open, so the first pod shows two stars.
		won.stats.max_stars = 2;
		Progress.set_track_state("city_easy_001", won);
		Type("click MainPlayButton");
		Type("click GaragePlay");
		Type("click EnvPodCityFullButton");
		Type("click EnvPodCitySoloButton");
		Assert.Equal("tracks", nav.CurrentScreen());
		TrackPodSmallCtrl[] pods = nav.tracksScreen.GetComponentsInChildren<TrackPodSmallCtrl>();
		Assert.Equal(8, pods.Length);
		Assert.True(pods[0].descriptionOverlay.activeSelf && !pods[0].costOverlay.activeSelf);
		Assert.Equal(2, pods[0].numStars);
		// Only EASY-1 is unlocked on a new device; the other seven show their cost.
		Assert.Equal(new[] { false, true, true, true, true, true, true, true }, pods.Select(p => p.costOverlay.activeSelf));

		// The pod for EASY-2, as the overlay's text shows.
		Type("click trackPodSmallPrefab(Clone)#2");
		Assert.True(nav.trackUnlockOverlay.activeSelf);
		Assert.Equal("Win first place on EASY-1 or scan 3 cars of this series to unlock EASY-2.", Label("objectiveDescription"));
		// A locked track cannot be played from its overlay.
		Assert.False(Program.Named("trackUnlockOverlay/playButton").GetComponent<UIButton>().isEnabled);
		Type("click TrackUnlockClose");

		// EASY-1 is unlocked, so the first play asks for controls before racing.
		Type("click trackPodSmallPrefab(Clone)");
		Assert.True(nav.settingsOverlay.activeSelf); // the controls, asked the first time
		Type("click controlsArrowsButton");
		Type("click playButton");
		Assert.True(TestWorld.RunUntil(() => Application.loadedLevelName == "track", 10f));
		Assert.Equal("city_easy_001", track.Config.track);
		Assert.Equal(track.Config.Mode.competition, track.Config.mode);
	}

	[Fact]
	public void ChallengePagesShowProgressAndARaceWonCompletesOne()
	{
		NavCtrl nav = Menu(logged: true);
		Type("click MainChallengesHubButton");
		Assert.Equal("challenges_hub", nav.CurrentScreen());
		Type("click ChallengesHubButton_WELMELOR");
		Assert.Equal("challenges", nav.CurrentScreen());
		Assert.Equal("City Easy 1", Text("challengeTitle2"));
		Assert.Equal("500", Text("challengeRewardCoins"));
		Assert.False(nav.challengesScreen.GetComponent<ChallengesCtrl>().challengeTick.activeSelf);

		// the race's end, as GameManager reports it: first place on the challenge's track
		int coins = Coins;
		Type("click TopNavLeftButton");
		// Called with the hub showing; the page is then reopened to see the tick.
		Challenges.Instance.TrackEnded("city_easy_001", 1, 80);
		Assert.Equal(coins + 500, Coins);
		Type("click ChallengesHubButton_WELMELOR");
		Assert.True(nav.challengesScreen.GetComponent<ChallengesCtrl>().challengeTick.activeSelf);
		// No completed challenge is left pending once the page has been shown again.
		Assert.Null(Challenges.Instance.LastCompletedChallenge);
	}

	[Fact]
	public void FastFourRacesALockedCarOnItsOwnTerrainAndAWinUnlocksIt()
	{
		NavCtrl nav = Menu(logged: true);
		Type("click MainChallengesHubButton");
		Type("click ChallengesHubButton_FastFour");
		// "?" while the car is locked; its name once the car is won.
		Assert.Equal("?", Text("FastFourBFV67/Footer"));
		Type("click FastFourBFV67/FastFourChallengeCtrlButton");
		Assert.Equal("garage", nav.CurrentScreen());
		Type("click GarageRace");
		Assert.True(TestWorld.RunUntil(() => Application.loadedLevelName == "track", 10f));
		Assert.True(track.Config.is_ff_challenge_mode);
		Assert.Equal("city_easy_001", track.Config.track); // the Bone Shaker is a City car
		Assert.Equal(new[] { "BFV67" }, track.Config.opponent_cars);

		// a win, as GameManager reports it: the car is the player's, and the screen shows it won
		RewardsLogic.race_completed("city_easy_001", "BDD12", track.Config.mode, 3, 100, 1);
		Assert.True(Progress.car_state("BFV67").unlocked);
		// Back to the main scene, with a second of frames before going straight to the Fast Four
		// screen.
		Loader.load_main();
		TestWorld.RunUntil(() => false, 1f);
		NavCtrl.Get().go("fast_four_challenge", false);
		TestWorld.RunUntil(() => false, 1f);
		Assert.Equal("Bone Shaker", Text("textCarName"));
		Type("click CarRewardCloseButton");
		Assert.Equal("Bone Shaker", Text("FastFourBFV67/Footer"));
	}

	[Fact]
	public void MissionMadnessStartsAwardsItsCarsInOrderAndShowsProgress()
	{
		NavCtrl nav = Menu();
		Type("click MainMMButton");
		Assert.True(nav.mmOverlay.GetComponent<MMCtrl>().introScreen.activeSelf);
		Type("click MMStartButton");
		Assert.Equal("GOLDEN ENGINE BADGE", Label("BadgeName"));
		// Starting the first mission unlocks its car at once.
		Assert.True(Progress.car_state("X1878").unlocked);
		Type("click MMRewardNextButton");
		Assert.Equal("MISSION 2", Label("missionTitle"));
		Assert.True(Program.Named("MMBadge2").GetComponent<UIToggle>().value);
		Type("click MissionCloseButton");

		// the second mission: the Bone Shaker keycoded; the reward comes up as the car's overlay closes
		Type("click MainCollectButton");
		// Keycoding the Bone Shaker completes the second mission.
		Keycode("BFV67");
		Type("click CarRewardCloseButton");
		Assert.True(nav.mmOverlay.activeSelf);
		Assert.Equal("GOLDEN RIMS BADGE", Label("BadgeName"));
		// Progress records the second badge.
		Assert.Equal(Progress.MissionMadness.Badge2, Progress.auxillary_state().mm_progress);
		Type("click MMRewardNextButton");
		Assert.Equal("MISSION 3", Label("missionTitle"));
	}
}
