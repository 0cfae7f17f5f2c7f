// Issue 4: the game's rules through its own classes: Progress saved and merged (job 21), RewardsLogic's race and
// scan rewards and achievements (jobs 9, 11, 25), Challenges progress (job 14).
using UnityEngine;
using Xunit;
using static TestWorld;

/// <summary>
/// Tests the game's rules by calling Progress, RewardsLogic and Challenges directly, without any
/// scenes. Every test starts with TestWorld.Start, so each one begins with a fresh data folder and
/// reset statics. The helpers follow the same pattern each time: read a state from Progress, change
/// it, then write it back with the matching set call. Race stores the track stats before it calls
/// race_completed, and Scan marks the car scanned before the reward and challenge calls run. Tests
/// that check server events poll frames with RunUntil, because those events do not arrive straight
/// away.
/// </summary>
public class RulesTests
{
	static void AddCoins(int coins)
	{
		// Adds to the balance through the state object and writes it back, so any amount is added
		// to whatever the player already holds.
		Progress.PlayerState player = Progress.player_state();
		player.coins += coins;
		Progress.set_player_state(player);
	}

	static void Unlock(string car_id, bool scanned = false)
	{
		// Sets scanned to the argument every time, so a plain Unlock also clears an earlier
		// scanned flag.
		Progress.CarState car = Progress.car_state(car_id);
		car.unlocked = true;
		car.scanned = scanned;
		Progress.set_car_state(car_id, car);
	}

	// as GameManager does at a race's end: track stats, then the rewards
	static void Race(string track_id, string car_id, track.Config.Mode mode, int stars, int place)
	{
		// Counts the race and keeps the highest star count, for example a best of 2 and a new 3
		// gives 3, before any reward logic runs.
		Progress.TrackState state = Progress.track_state(track_id);
		state.stats.total_races++;
		state.stats.max_stars = Mathf.Max(state.stats.max_stars, stars);
		Progress.set_track_state(track_id, state);
		RewardsLogic.race_completed(track_id, car_id, mode, stars, 100, place);
	}

	// as CollectCtrl rewards a scanned car
	static void Scan(string car_id)
	{
		// Unlocks the car first, so the car is already marked scanned when RewardsLogic and
		// Challenges are told about it.
		Unlock(car_id, true);
		RewardsLogic.car_scanned(car_id);
		eltero.MonoSingleton<Challenges>.Instance.CarScanned();
	}

	[Fact]
	public void ProgressIsSavedAndReadBackAtTheNextStart()
	{
		TestWorld.Start(withServer: false);
		AddCoins(700);
		Unlock("BFD26");
		Progress.CarState car = Progress.car_state("BFD26");
		car.upgrade(new Progress.CarAttributes(1, 0, 0, 0));
		Progress.set_car_state("BFD26", car);
		Progress.completed_challenge(2);
		Progress.unlock_achievement("3_stars");
		// Both flushes are needed before Restart with keepData, because the next start reads
		// progress only from what was saved.
		Progress.flush();
		eltero.UserData.Flush();

		TestWorld.Restart(keepData: true);
		Assert.Equal(700, Coins);
		Assert.Equal(car.attribs.speed, Progress.car_state("BFD26").attribs.speed);
		Assert.True(Progress.is_challenge_completed(2));
		Assert.True(Progress.achievement_unlocked("3_stars"));
		// Checks that reading back unlocks only the car that was unlocked before, and no others.
		Assert.False(Progress.car_state("BFF43").unlocked);
	}

	[Fact]
	public void MergeKeepsTheBetterOfTwoStates()
	{
		TestWorld.Start(withServer: false);
		AddCoins(1000);
		Progress.PlayerState player = Progress.player_state();
		player.coins -= 300;
		Progress.set_player_state(player);
		Progress.CarState car = Progress.car_state("BDD15");
		car.upgrade(new Progress.CarAttributes(3, 3, 3, 3));
		car.stats.total_races = 1;
		car.stats.fastest_race_time = 40f;
		Progress.set_car_state("BDD15", car);
		Progress.TrackState track = Progress.track_state("city_easy_002");
		track.unlocked = true;
		track.stats.total_races = 5;
		Progress.set_track_state("city_easy_002", track);
		Progress.completed_challenge(1);
		// Takes a snapshot of the first state. reset then builds a second, different state to
		// merge it into.
		string other = Progress.serialize();

		Progress.reset();
		AddCoins(400);
		Progress.completed_challenge(3);
		Progress.TrackState mine = Progress.track_state("city_easy_002");
		mine.stats.total_races = 2;
		mine.stats.max_stars = 3;
		Progress.set_track_state("city_easy_002", mine);
		// Expected results: 5 track races beats 2; 3 stars beats 0; the unlocked flag from either
		// side is kept; challenges {1} and {3} combine to {1, 3}.
		Progress.merge_state_from_json(other);

		Assert.Equal(700, Coins); // the larger earned (1000) less the larger spent (300)
		Assert.Equal(car.attribs.speed, Progress.car_state("BDD15").attribs.speed);
		Assert.Equal(40f, Progress.car_state("BDD15").stats.fastest_race_time); // a side that never raced has no time to keep
		Progress.TrackState merged = Progress.track_state("city_easy_002");
		Assert.True(merged.unlocked);
		Assert.Equal(5, merged.stats.total_races);
		Assert.Equal(3, merged.stats.max_stars);
		Assert.Equal(new System.Collections.ArrayList { 1, 3 }, Progress.completed_challenges());
	}

	[Fact]
	public void RaceRewardsPayAchievementsOnceAndAFastFourWinUnlocksTheCar()
	{
		TestWorld.Start(withServer: true);
		TestWorld.Boot(); // track.Config picks opponents from the car data when first used
		int before = Coins;
		track.Config.set_for_competition("city_easy_001", new[] { "BFC47" });
		Race("city_easy_001", "BDD15", track.Config.Mode.competition, 3, 2);
		Assert.True(Progress.achievement_unlocked("finish_line_1") && Progress.achievement_unlocked("3_stars"));
		Assert.Equal(before + 50 + 100, Coins);
		Race("city_easy_001", "BDD15", track.Config.Mode.ghost, 3, 1);
		Assert.Equal(before + 150 + 100, Coins); // only head_to_head is new
		// Three server events are expected here, one each for finish_line_1, 3_stars and
		// head_to_head, which were unlocked once each.
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("achievement").Count == 3));

		track.Config.set_for_ff_challenge("raceway_easy_001", "BFD26");
		// A second place with this one opponent leaves the car locked. The first place two lines
		// later unlocks it and raises the alert count by exactly one.
		Race("raceway_easy_001", "BDD15", track.Config.Mode.competition, 1, 2);
		Assert.False(Progress.car_state("BFD26").unlocked);
		int alerts = RewardsLogic.ff_car_unlock_alert_count;
		Race("raceway_easy_001", "BDD15", track.Config.Mode.competition, 1, 1);
		Assert.True(Progress.car_state("BFD26").unlocked);
		Assert.Equal(alerts + 1, RewardsLogic.ff_car_unlock_alert_count);
	}

	[Fact]
	public void AFirstPlaceInASoloRaceUnlocksTheNextTrackOfItsEnvironment()
	{
		TestWorld.Start(withServer: true);
		TestWorld.Boot();
		track.Config.set_for_competition("city_easy_001");
		// A second place does not unlock the next track even with 2 stars. A first place does.
		Race("city_easy_001", "BDD15", track.Config.Mode.competition, 2, 2);
		Assert.False(Progress.track_state("city_easy_002").unlocked);
		Race("city_easy_001", "BDD15", track.Config.Mode.competition, 3, 1);
		Assert.True(Progress.track_state("city_easy_002").unlocked);
	}

	[Fact]
	public void ScansPayAchievementsOnceAndEveryThirdScanOfASeriesUnlocksATrack()
	{
		TestWorld.Start(withServer: true);
		TestWorld.Boot();
		int before = Coins;
		Scan("BFC47");
		Assert.Equal(before + 50 + 50 + 50, Coins); // locked_on, cool_collection_1, city_scans_1
		Scan("BFF43");
		Assert.Equal(before + 150, Coins);
		// Two scans in the series are not enough. The third scan unlocks city_easy_002.
		Assert.False(Progress.track_state("city_easy_002").unlocked);
		Scan("BDC80");
		Assert.True(Progress.track_state("city_easy_002").unlocked);
		Scan("BFC51");
		Scan("BFC57");
		Assert.False(Progress.track_state("city_easy_003").unlocked);
		Scan("BDC79"); // a hidden treasure
		Assert.True(Progress.track_state("city_easy_003").unlocked);
		Assert.Equal(before + 150 + 250 + 1000, Coins); // and the scan challenge of 3 cars
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("achievement").Count == 4));
	}

	[Fact]
	public void ChallengesCompleteOnlyWhenActiveInOrderAndAwardTheFinalCar()
	{
		TestWorld.Start(withServer: false);
		// Set before Challenges is first used. With no server there are no title settings to
		// override it, so only challenges 1 and 2 are active.
		PlayerPrefs.SetString("active_challenges", "2");
		Challenges challenges = eltero.MonoSingleton<Challenges>.Instance;
		challenges.TrackEnded("raceway_easy_001", 2, 80);
		Assert.Empty(challenges.Completions()); // challenge 3 is not active yet
		challenges.TrackEnded("city_easy_001", 1, 120);
		Assert.Equal(1, challenges.LastCompletedChallenge.ID);
		challenges.CarScanned();
		challenges.CarScanned();
		Assert.Equal(2, challenges.CarsScannedSoFarForChallenge(2));
		challenges.CarScanned();
		Assert.Equal(new[] { 1, 2 }, challenges.Completions());
		// 500 for challenge 1 plus 1000 for challenge 2, the only coins earned since the fresh
		// start.
		Assert.Equal(500 + 1000, Coins);

		Progress.flush(); // kept on the device as the app keeps it; then a start online:
		TestWorld.StartServer();
		TestWorld.Boot(); // the shipped title settings make all six active
		challenges.TrackEnded("raceway_easy_001", 2, 101); // too slow
		Assert.Equal(2, challenges.Completions().Count);
		challenges.TrackEnded("raceway_easy_001", 2, 80);
		challenges.TrackEnded("offroad_easy_002", 1, 80);
		challenges.TrackEnded("workshop_easy_001", 3, 90);
		// Five scans finish the last scan challenge. Together with the three races above, this
		// completes challenges 3 to 6.
		for (int i = 0; i < 5; i++) challenges.CarScanned();
		Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, challenges.Completions());
		Assert.True(challenges.UnlockedFinalCar && Progress.car_state(challenges.FinalCarID).unlocked);
		// Total: 500 + 1000 + 750 + 1000 + 1000 + 2000 = 6250 coins, one reward per completed
		// challenge.
		Assert.Equal(500 + 1000 + 750 + 1000 + 1000 + 2000, Coins);
	}
}
