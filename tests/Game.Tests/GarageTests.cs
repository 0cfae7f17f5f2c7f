// The garage (jobs 3-7: cycle, upgrades, buying by tier, stats and achievements, leaderboard) and the car collection
// (job 8), in the Player's main scene, driven by its typed input, against the server stand-in in-process.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestWorld;

public class GarageTests
{
	// a new player past the tutorial, on the screen the button opens
	static NavCtrl Open(string button)
	{
		NavCtrl nav = TestWorld.StartGame();
		// The message of the day is closed first, so that later clicks reach the main menu.
		Type("click MotdCloseButton");
		Type("click TutorialSkip");
		Type("click " + button);
		return nav;
	}

	[Fact]
	public void GarageCyclesOwnedCarsAndUpgradesOneStepForCoins()
	{
		NavCtrl nav = Open("MainPlayButton");
		GarageController garage = nav.garageScreen.GetComponent<GarageController>();
		string first = garage.currentCarId;
		Assert.Contains(first, Progress.cars_available());
		// A new player owns four cars, counted against the catalogue without its excluded cars.
		Assert.Equal("4/" + CarResourceManager.car_ids_not_excluded.Length, Label("collectionCountText"));
		Assert.Equal(CarResourceManager.properties(first).name, Text("carObjects0"));

		// a button, then a swipe on the car, cycle through the owned cars (and back)
		Type("click GarageCycleRight");
		string second = garage.currentCarId;
		Assert.NotEqual(first, second);
		Assert.Contains(second, Progress.cars_available());
		// The cycled choice is saved, so LoadCurrentCarId returns it and not the first car.
		Assert.Equal(second, GarageController.LoadCurrentCarId());
		Type("wait 1");
		// Dragging right to left cycles the other way from the button, so with one step taken it
		// lands back on the first car.
		Type("touch 850 384"); // a finger on the car, dragged right to left
		Type("touch 300 384");
		Type("release");
		Assert.Equal(first, garage.currentCarId);

		// one step of speed: refused without coins, paid with them (less the "upgraded" achievement's 50)
		int speed = Progress.car_state(first).attribs.speed;
		Type("click garageNGUI/SpeedStat");
		// The cost label uses thousands separators, so "1,200" is read as 1200.
		int cost = int.Parse(Label("upgradeText").Replace(",", ""));
		Type("click upgradeButton");
		// With too few coins the error modal opens and the speed stays as it was.
		Assert.True(garage.errorModal.activeSelf);
		Assert.Equal(speed, Progress.car_state(first).attribs.speed);
		Type("click ErrorOk");
		// The cheat brings the balance to 10000, the base of every coin check in these tests.
		Type("click CheatAddCoins");
		Type("click garageNGUI/SpeedStat");
		Type("click upgradeButton");
		Assert.Equal(speed + 1, Progress.car_state(first).attribs.speed);
		// For example, a cost of 1200 leaves 10000 - 1200 + 50 = 8850 coins, the 50 coming from
		// the "upgraded" achievement.
		Assert.Equal(10000 - cost + 50, Coins);
		// The label starts with the colour markup and then the new speed.
		Assert.StartsWith("[FF6022]" + (speed + 1), Label("statSpeed"));

		// at the cap no upgrade is offered
		Progress.CarState car = Progress.car_state(first);
		// Adding 9 to the speed takes it to the cap of 9, so no further step is possible.
		car.upgrade(new Progress.CarAttributes(9, 0, 0, 0));
		Progress.set_car_state(first, car);
		Type("click garageNGUI/SpeedStat");
		// At the cap the upgrade button is hidden, not just refused.
		Assert.False(garage.upgradeButton.activeSelf);

		Type("click GaragePlay");
		Assert.Equal("environment", nav.CurrentScreen());
	}

	[Fact]
	public void AScannedCarOverTheCapComesDownToItWithTheNextUpgrade()
	{
		NavCtrl nav = Open("MainPlayButton");
		string id = nav.garageScreen.GetComponent<GarageController>().currentCarId;
		// its speed bought up to 8, then its code entered: the scan's 2 take it over the cap
		Progress.CarState car = Progress.car_state(id);
		// The bought upgrades are set so that base plus upgrades is exactly 8.
		car.attrib_upgrades.speed = 8 - car.attrib_base.speed;
		Progress.set_car_state(id, car);
		Type("click TopNavLeftButton");
		Type("click MainCollectButton");
		// The car's own id in lower case serves as its key code on the collect screen.
		Keycode(id.ToLower());
		Type("click CarRewardCloseButton");
		// 8 + the scan's 2 = 10, one over the cap, and the scan alone does not bring it down.
		Assert.Equal(10, Progress.car_state(id).attribs.speed);

		// one step of acceleration: the speed is capped at 9 with the scan's 2 counted
		Type("click CheatAddCoins");
		Type("click garageNGUI/AccelStat");
		Type("click upgradeButton");
		// Upgrading a different stat still applies the cap to speed, bringing 10 down to 9.
		Assert.Equal(9, Progress.car_state(id).attribs.speed);
		Assert.StartsWith("[FF6022]9", Label("statSpeed"));
	}

	[Fact]
	public void UpgradeOverlaySumsTheChosenStepsAndPaysOrRefuses()
	{
		NavCtrl nav = Open("MainPlayButton");
		string id = nav.garageScreen.GetComponent<GarageController>().currentCarId;
		Progress.CarAttributes before = Progress.car_state(id).attribs;
		GarageUpgradeCtrl overlay = nav.garageScreen.GetComponent<GarageController>().upgradeOverlay.GetComponent<GarageUpgradeCtrl>();

		// two steps of speed (the first line), one of durability (the second): the total is the lines' sum
		void Choose()
		{
			// The first stat line is speed, clicked twice, and the second is durability, clicked
			// once.
			Type("click GarageUpgradeButton");
			Type("click UpgradeStatLineButton#1");
			Type("click UpgradeStatLineButton#1");
			Type("click UpgradeStatLineButton#2");
		}
		Choose();
		UpgradeStatLineCtrl[] lines = overlay.GetComponentsInChildren<UpgradeStatLineCtrl>();
		int total = lines.Sum(l => l.UpgradeCost());
		Assert.True(total > 0);
		// There is one entry per stat line: two speed steps, one durability step and none for the
		// other two.
		Assert.Equal(new[] { 2, 1, 0, 0 }, lines.Select(l => l.UpgradeAmount()));
		Type("click GarageUpgradeConfirmButton");
		// Without coins the failure screen opens and nothing is bought.
		Assert.True(overlay.failureScreen.activeSelf);
		Assert.Equal(before.speed, Progress.car_state(id).attribs.speed);
		Type("click GarageUpgradeCancelButton");
		// Cancel closes the whole overlay, so Choose can open it again from scratch.
		Assert.False(overlay.gameObject.activeSelf);

		Type("click CheatAddCoins");
		Choose();
		Type("click GarageUpgradeConfirmButton");
		Assert.True(overlay.successScreen.activeSelf);
		Progress.CarAttributes after = Progress.car_state(id).attribs;
		// Acceleration is untouched because its line was never clicked.
		Assert.Equal((before.speed + 2, before.durability + 1, before.acceleration), (after.speed, after.durability, after.acceleration));
		// For example, a total of 900 leaves 10000 - 900 + 50 = 9150 coins.
		Assert.Equal(10000 - total + 50, Coins);
		Assert.Contains((before.speed + 2).ToString(), Label("statSpeed"));
	}

	[Fact]
	public void BuyingByTierUnlocksAnUnownedCarOfItOrSaysWhyNot()
	{
		NavCtrl nav = Open("MainPlayButton");
		GarageController garage = nav.garageScreen.GetComponent<GarageController>();
		// The steps are: open the buy screen, pick the series and the tier, then confirm.
		void Buy(string series, string tier)
		{
			Type("click GarageBuyButton");
			Type("click Car" + series + "SelectorButton");
			Type("click GarageBuyTier" + tier + "Button");
			Type("click GarageBuyConfirmButton");
		}

		// The first try comes before the cheat, so it fails on coins.
		Buy("Offroad", "E");
		Assert.Equal("You don't have enough coins.", Text("failureText"));
		Type("click failureScreen/GarageBuyCancelButton");

		// the one off-road tier E car not owned at the start: unlocked, paid (less "brand_new"'s 50), shown in the garage
		Type("click CheatAddCoins");
		Buy("Offroad", "E");
		Assert.Equal("Mountain Mauler", Text("successCarText"));
		Assert.True(Progress.car_state("BDC94").unlocked);
		// 10000 - 1500 + 50 = 8550 coins: the tier price less the "brand_new" reward.
		Assert.Equal(10000 - 1500 + 50, Coins);
		// The bought car becomes the garage's current car.
		Assert.Equal("BDC94", garage.currentCarId);
		// The four starting cars plus this one give 5, out of 48 cars not excluded.
		Assert.Equal("5/48", Label("collectionCountText"));
		// The purchase also reaches the server as a vehicle_unlock event.
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("vehicle_unlock").Count == 1));
		Type("click successScreen/GarageBuyCloseButton");

		Buy("Offroad", "E");
		// A second buy finds no unowned car in this tier, so the tier held exactly one.
		Assert.Equal("There is no car left to buy in this tier.", Text("failureText"));
		// The refused buy leaves the count at 5.
		Assert.Equal(5, Progress.cars_available().Count);
	}

	[Fact]
	public void StatsShowLinesFavouriteCarAndUnlockedAchievements()
	{
		NavCtrl nav = Open("MainPlayButton");
		Type("click CheatAddCoins");
		Type("click garageNGUI/AccelStat");
		Type("click upgradeButton");
		// Any first upgrade unlocks "upgraded", and the stats page must list it.
		Assert.True(Progress.achievement_unlocked("upgraded"));

		Type("click GarageStatsButton");
		Type("click MyStatsButton");
		PlayerStatsCtrl stats = nav.GetComponentInChildren<PlayerStatsCtrl>();
		// Names and values are read from the same stat lines in display order, so index i of each
		// belongs together.
		string[] names = stats.statContainer.GetComponentsInChildren<StatLineCtrl>().Select(l => l.statName.GetComponent<UILabel>().text).ToArray();
		string[] values = stats.statContainer.GetComponentsInChildren<StatLineCtrl>().Select(l => l.statValue.GetComponent<UILabel>().text).ToArray();
		Assert.Equal(new[] { "Time played", "Races", "Coins", "Cars" }, names);
		// Skip(1) drops "Time played", which depends on the clock; the rest are 0 races, the coins
		// with group separators and 4 cars.
		Assert.Equal(new[] { "0", Coins.ToString("N0"), "4" }, values.Skip(1));
		// With no races run, the favourite car shown is the first available car.
		Assert.Equal(CarResourceManager.properties(Progress.cars_available()[0]).name, Label("favoriteCarName"));
		Assert.Equal(new[] { "Upgraded" }, stats.achievementContainer.GetComponentsInChildren<UILabel>().Select(l => l.text));

		// the achievements page: every one listed, only the unlocked one ticked
		Type("click StatsClose");
		Type("click GarageStatsButton");
		Type("click AchievementsButton");
		UIToggle[] all = nav.GetComponentInChildren<AchievementsCtrl>().grid.GetComponentsInChildren<UIToggle>();
		// There is one toggle for each achievement in the list.
		Assert.Equal(eltero.AchievementsMgr.GetAchievementsList().Count(), all.Length);
		Assert.Equal(new[] { "Upgraded" }, all.Where(t => t.value).Select(t => t.GetComponent<UILabel>().text));
	}

	[Fact]
	public void LeaderboardListsTheBestTimesOfTheTrackFromTheBackend()
	{
		NavCtrl nav = Open("MainPlayButton");
		// what a finished race posts
		GoopManager.instance.send_end_of_level(new GoopManager.EndOfLevelEvent { track_id = "city_easy_001", car_id = "BDD12", mode = "competition", track_time = 42.5f, place = 1, laps = 3, completed = true, next = "" });
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("end_of_level").Count == 1));

		Type("click GarageScoreButton");
		LeaderboardCtrl board = nav.scoreOverlay.GetComponent<LeaderboardCtrl>();
		// Leaderboard lines come back from the backend, so the test waits for them to appear.
		Assert.True(TestWorld.RunUntil(() => board.leaderboardLineContainer.GetComponentsInChildren<LeaderboardLine>().Length == 1));
		LeaderboardLine line = board.leaderboardLineContainer.GetComponentInChildren<LeaderboardLine>();
		Assert.Equal("1.", line.rankText.GetComponent<UILabel>().text);
		// 42.5 s is shown as minutes, seconds and hundredths: "00:42:50".
		Assert.Equal("00:42:50", line.timeText.GetComponent<UILabel>().text);

		// another terrain and track by their toggles: no times there
		Type("click LeaderboardRace");
		Type("click LeaderboardMedium1");
		// Waiting for the spinner to go off ensures the empty list is the fetched result and not a
		// request still in progress.
		Assert.True(TestWorld.RunUntil(() => !board.spinner.activeSelf));
		Assert.Empty(board.leaderboardLineContainer.GetComponentsInChildren<LeaderboardLine>());
	}

	[Fact]
	public void CollectionPagesFiltersSortsSelectsAndBuysCars()
	{
		NavCtrl nav = Open("MainGarageButton");
		CollectionCtrl cars = nav.carsScreen.GetComponent<CollectionCtrl>();
		// Gathers the car ids of every grid on the current page, in page order.
		string[] Shown() => cars.grids.SelectMany(g => g.GetComponentsInChildren<CollectionCarPodSmallCtrl>()).Select(p => p.car_id).ToArray();
		// The default order is by name, compared ordinally, with eight cars to a page.
		string[] names = CarResourceManager.car_ids_not_excluded.Select(id => CarResourceManager.properties(id).name).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
		Assert.Equal(names.Take(8), Shown().Select(id => CarResourceManager.properties(id).name));
		Type("click pageNext");
		Assert.Equal(names.Skip(8).Take(8), Shown().Select(id => CarResourceManager.properties(id).name));

		// my cars, newest first... as the code sorts (by release year, then name)
		Type("click carsFiltersDropdownToggle");
		Type("click my-cars");
		// These are the four starting cars, sorted by id so that only the set is checked.
		Assert.Equal(new[] { "BDD12", "BDD15", "BFD03", "BFD49" }, Shown().OrderBy(id => id));
		Type("click sortFiltersDropdownToggle");
		Type("click newest");
		// The "newest" sort orders by ascending release year, then by name.
		Assert.Equal(Shown().OrderBy(id => CarResourceManager.properties(id).release).ThenBy(id => CarResourceManager.properties(id).name, System.StringComparer.Ordinal), Shown());
		Type("click carsFiltersDropdownToggle");
		Type("click all-cars");
		// Back on all cars, the first page is full again with eight cars.
		Assert.Equal(8, Shown().Length);

		// a locked car selected: bought for 3,000 coins once there are enough
		string locked = Shown().First(id => !Progress.car_state(id).unlocked);
		Type("click pod" + System.Array.IndexOf(Shown(), locked));
		Assert.Equal(locked, cars.selectedCar.GetComponent<CollectionCarPodSmallCtrl>().car_id);
		Type("click selectedCarBuyButton");
		// A buy without coins shows the error view and leaves the car locked.
		Assert.Equal("You don't have enough coins.", Label("errorView"));
		Type("click CheatAddCoins");
		// The pod is selected again after the cheat, and then the buy goes through.
		Type("click pod" + System.Array.IndexOf(Shown(), locked));
		Type("click selectedCarBuyButton");
		Assert.True(Progress.car_state(locked).unlocked);
		// 10000 - 3000 + 50 = 7050 coins.
		Assert.Equal(10000 - 3000 + 50, Coins);
		// Once the car is owned, the panel offers the garage button in place of buy.
		Assert.True(cars.selectedCarGarageButton.activeInHierarchy && !cars.selectedCarBuyButton.activeSelf);

		// the golden car only after a first place on every track
		cars.BuyCar("CDF56");
		Assert.True(cars.goldenCarNotAvailErrorView.activeSelf);
		Assert.False(Progress.car_state("CDF56").unlocked);

		Type("click pod" + System.Array.IndexOf(Shown(), locked));
		Type("click selectedCarGarageButton");
		Assert.Equal("garage", nav.CurrentScreen());
		Assert.Equal(locked, nav.garageScreen.GetComponent<GarageController>().currentCarId);
	}

	[Fact]
	public void CollectionSortsCarsWithoutAColourMakeStyleOrYearLastAndItsMenuRefillsInOneFrame()
	{
		NavCtrl nav = TestWorld.StartGame();
		// a catalogue where every third car has no colour, make, style or release year
		var data = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(TestWorld.Repo, "stubs", "Servers", "content", "standalonelinux.car_data.assetbundle", "car_data.json")));
		// Every third car is blanked, starting at index 0: 0, 3, 6 and so on.
		for (int i = 0; i < data.Count; i += 3)
		{
			foreach (string field in new[] { "color", "make", "style" }) data[i]["properties"][field] = "";
			data[i]["properties"]["release"] = 0;
		}
		// The edited catalogue is loaded before the collection opens, so its pages are built from
		// it.
		CarResourceManager.setup_cars_from_json(data.ToString());
		Type("click MotdCloseButton");
		Type("click TutorialSkip");
		Type("click MainGarageButton");
		CollectionCtrl cars = nav.carsScreen.GetComponent<CollectionCtrl>();
		// Each sort is paired with the key it orders by; "newest" turns year 0 into an empty key
		// so blank values sort last.
		foreach (var (sort, value) in new (string, System.Func<CarResourceManager.Properties, string>)[] { ("color", p => p.color),
			("make", p => p.make), ("style", p => p.style), ("newest", p => p.release == 0 ? "" : p.release.ToString()) })
		{
			Type("click sortFiltersDropdownToggle");
			Type("click " + sort);
			var shown = new System.Collections.Generic.List<string>();
			// The page count is rounded up: for 48 cars, pages 0 to 5 are read, with a pageNext
			// after each.
			for (int page = 0; page * 8 < CarResourceManager.car_ids_not_excluded.Length; page++, Type("click pageNext"))
				shown.AddRange(cars.grids.SelectMany(g => g.GetComponentsInChildren<CollectionCarPodSmallCtrl>()).Select(p => p.car_id));
			var props = CarResourceManager.car_ids_not_excluded.ToDictionary(id => id, CarResourceManager.properties);
			// The expected order puts blank keys last, then sorts by key and then by name, both
			// with the current culture.
			Assert.Equal(props.Keys.OrderBy(id => value(props[id]) == "").ThenBy(id => value(props[id]), System.StringComparer.CurrentCulture)
				.ThenBy(id => props[id].name, System.StringComparer.CurrentCulture), shown);
		}

		// its mini-collection menu filled again and chosen from in the same frame, as a script may: the new items only
		DropDownMenu menu = cars.miniCollectionFiltersDropdown;
		menu.Populate(new[] { new DropDownMenu.ItemDesc { id = "HW Racing", labelToken = "HW Racing" }, new DropDownMenu.ItemDesc { id = "HW City", labelToken = "HW City" } });
		// Select runs in the same frame as Populate, so it must index the new items, not the old
		// ones.
		menu.Select(0);
		Assert.Equal(2, menu.Count);
		// Index 0 of the new list is "HW Racing", and the count shows none of the old items
		// remain.
		Assert.Equal("HW Racing", menu.Selection);
	}
}
