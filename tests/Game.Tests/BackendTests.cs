// Issue 5: the backend client (job 21), the content server's car data and the account server (job 18),
// through the game's classes as Loader's boot joins them, against the server stand-in in-process.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class BackendTests
{
	[Fact]
	public void LoopOpensSessionAndSendsEventsQueuedOfflineEvenAcrossARestart()
	{
		// offline: no session; an achievement's event waits in the queue, kept in PlayerPrefs when the app pauses
		TestWorld.Start(withServer: false);
		// The first boot runs with the server off, so it gets no session and its boot event can
		// only wait in the queue.
		TestWorld.Boot();
		// Buying this car unlocks the "brand_new" achievement, whose event is the one checked on
		// the server later.
		RewardsLogic.car_purchased("BFD26");
		// The condition never holds, so this just runs the loop for one second, time enough to try
		// for a session and fail.
		TestWorld.RunUntil(() => false, 1f);
		Assert.False(GoopManager.instance.has_session);
		TestWorld.Type("home");

		// the program again on the same device, the server up: session, then the queued events go out
		TestWorld.StartServer();
		// keepData keeps PlayerPrefs, so the restarted program holds the queued events before it
		// boots, as the next assert checks.
		TestWorld.Restart(keepData: true);
		Assert.True(GoopManager.instance.has_queued_events);
		TestWorld.Boot();
		Assert.True(GoopManager.instance.has_session);
		// Two boot events are expected, the queued one from the offline boot and the one from this
		// boot.
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("achievement").Count == 1 && TestWorld.Server.Events("boot_event").Count == 2, 5f));
		Assert.Equal("brand_new", (string)TestWorld.Server.Events("achievement")[0]["payload"]["achievement"]["achievement_id"]);
		Assert.False(GoopManager.instance.has_queued_events);
	}

	[Fact]
	public void ProgressSavedToTheCloudComesBackMergedOnAnotherDevice()
	{
		TestWorld.Start(withServer: true);
		TestWorld.Boot();
		bool done = false;
		// Login ties this device to the account that the loop then saves progress for.
		GoopDriver.login("TurboRacer7", () => done = true);
		Assert.True(TestWorld.RunUntil(() => done));
		Progress.PlayerState player = Progress.player_state();
		player.coins += 1200;
		Progress.set_player_state(player);
		Progress.CarState car = Progress.car_state("BFD26");
		car.unlocked = true;
		Progress.set_car_state("BFD26", car);
		// the loop saves changed progress at most every 3 s of real time
		Assert.True(TestWorld.RunUntil(() => { System.Threading.Thread.Sleep(20); return TestWorld.Server.Events("player_record").Count > 0; }, 8f));

		// a new device with its own progress logs in to the same account
		TestWorld.Restart(keepData: false);
		// keepData is false here, so this device starts without the first device's local progress.
		TestWorld.Boot();
		Progress.CarState local = Progress.car_state("BFF43");
		local.unlocked = true;
		// BFF43 is unlocked only on this device and before login, so the check below shows that
		// the merge keeps local unlocks.
		Progress.set_car_state("BFF43", local);
		done = false;
		GoopDriver.login("TurboRacer7", () => done = true);
		Assert.True(TestWorld.RunUntil(() => done));
		// The coins and BFD26 can only come from the record that the first device saved.
		Assert.Equal(1200, Progress.player_state().coins);
		Assert.True(Progress.car_state("BFD26").unlocked);
		Assert.True(Progress.car_state("BFF43").unlocked);
		// BDD15 is one of the starting cars, so it stays unlocked after the merge as well.
		Assert.True(Progress.car_state("BDD15").unlocked);
	}

	[Fact]
	public void CarDataDownloadsAndFillsCarResourceManager()
	{
		TestWorld.Start(withServer: true);
		TestWorld.Boot();
		// The expected ids are read in file order from the content server's car_data.json, so
		// car_ids must keep the catalogue's order.
		string json = File.ReadAllText(Path.Combine(TestWorld.Repo, "stubs", "Servers", "content", "standalonelinux.car_data.assetbundle", "car_data.json"));
		string[] catalogue = JArray.Parse(json).Select(c => (string)c["car_id"]).ToArray();
		Assert.Equal(catalogue, CarResourceManager.car_ids);
		Assert.Equal(CarResourceManager.VehicleSeries.Race, CarResourceManager.properties("BFD26").vehicle_series);
		// The key code is matched without regard to case: "bff43" gives the id "BFF43".
		Assert.Equal("BFF43", CarResourceManager.find_key_code("bff43"));
		AssetBundleManager assets = eltero.MonoSingleton<AssetBundleManager>.Instance;
		Assert.NotSame(assets.load_car_thumbnail_texture(""), assets.load_car_thumbnail_texture("BFD26"));
	}

	[Fact]
	public void AFirstStartWithTheServerDownGivesTheSilhouettesForCarImages()
	{
		TestWorld.Start(withServer: false);
		TestWorld.Boot();
		// the boot gives up waiting for the title settings after 10 s, tries the car data, then opens the menus
		Assert.True(TestWorld.RunUntil(() => { System.Threading.Thread.Sleep(20); return Application.loadedLevelName == "main"; }, 30f));
		AssetBundleManager assets = eltero.MonoSingleton<AssetBundleManager>.Instance;
		// No car data was downloaded, so both image lookups below must fall back to the
		// silhouettes.
		Assert.False(assets.has_downloaded_car_data);
		Assert.Equal("silhouette_thumb", assets.load_car_thumbnail_texture("BFD26").name);
		Assert.Equal("silhouette_34", assets.load_car_garage_sprite("BFD26", null, null).texture.name);
	}

	[Fact]
	public void AStartWithTheServerDownShowsTheCarsOfTheLastStartOnline()
	{
		// The first start is online, so the car data it fetched is kept for the offline start
		// below.
		TestWorld.StartGame();
		TestWorld.StopServer();
		NavCtrl nav = TestWorld.Relaunch(keepData: true);
		TestWorld.Type("click TutorialSkip");
		TestWorld.Type("click MainPlayButton");
		Assert.Equal("garage", nav.CurrentScreen());
		// Even offline, the garage shows a car from the cars available.
		Assert.Contains(nav.garageScreen.GetComponent<GarageController>().currentCarId, Progress.cars_available());
	}

	[Fact]
	public void ChildAccountRegistersThenLogsInAndAWrongPasswordIsRefused()
	{
		TestWorld.Start(withServer: true);
		// Each callback appends its result, so the list's count shows how many calls have
		// answered, and its order is checked at the end.
		var errors = new System.Collections.Generic.List<CalvirelRegistrationSystem.Errors>();
		CalvirelRegistrationSystem.RegistrationOptions options = default(CalvirelRegistrationSystem.RegistrationOptions);
		CalvirelRegistrationSystem.GetRegistrationOptions((e, o) => { errors.Add(e); options = o; });
		Assert.True(TestWorld.RunUntil(() => errors.Count == 1));
		// Field1 and Field2 pick entries from the options' name lists, and the expected user name
		// is built from those entries below.
		var name = new CalvirelRegistrationSystem.UserNameSelection { Field1 = 1, Field2 = 2, Field3 = 6 };
		var info = new CalvirelRegistrationSystem.RegistrationInfo { UserNameSelection = name, Password = "vroom123", SecretQuestionId = options.SecretQuestions.Keys.First(), SecretAnswer = "Rex", DateOfBirth = new System.DateTime(2008, 5, 1) };
		CalvirelRegistrationSystem.Register(info, options, errors.Add);
		Assert.True(TestWorld.RunUntil(() => errors.Count == 2));
		// The name joins the chosen Field1 and Field2 options with a "7" where Field3 is 6.
		string user = options.UserNameField1Options[1] + options.UserNameField2Options[2] + "7";
		Assert.Equal(user, CalvirelRegistrationSystem.UserName);

		CalvirelRegistrationSystem.Logout();
		// A wrong password must answer with InvalidUsernameAndPassword and not log in.
		CalvirelRegistrationSystem.Login(user, "wrong1", true, errors.Add);
		Assert.True(TestWorld.RunUntil(() => errors.Count == 3));
		CalvirelRegistrationSystem.Login(user, "vroom123", true, errors.Add);
		Assert.True(TestWorld.RunUntil(() => errors.Count == 4));
		// In order: the options, the registration, the refused login and the accepted one.
		Assert.Equal(new[] { CalvirelRegistrationSystem.Errors.Success, CalvirelRegistrationSystem.Errors.Success,
			CalvirelRegistrationSystem.Errors.InvalidUsernameAndPassword, CalvirelRegistrationSystem.Errors.Success }, errors);
		Assert.Equal(user, CalvirelRegistrationSystem.UserName);
		// After the accepted login, the account carries the consumer id the test server gave it.
		Assert.Equal("100001", CalvirelRegistrationSystem.ConsumerId);
	}
}
