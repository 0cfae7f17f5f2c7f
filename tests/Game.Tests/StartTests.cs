// Issue 6: the start (job 1) and the menu navigation (job 2), in the scenes the Player builds and registers,
// driven by the Player's own typed input, against the server stand-in in-process.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestWorld;

public class StartTests
{
	static string Text(GameObject go) { return go.GetComponent<TextMesh>().text; }

	[Fact]
	public void BootsOnceThenShowsTheMainMenuWithTheMotdOnce()
	{
		NavCtrl nav = TestWorld.StartGame();

		// the boot: progress, a backend session, the car data downloaded, the S16 awards from the title settings
		Assert.True(GoopManager.instance.has_session);
		// Exactly one boot, which the menu reload below must not repeat.
		Assert.Single(TestWorld.Server.Events("boot_event"));
		Assert.True(CarResourceManager.car_ids_not_excluded.Length > 4);
		// The cars available at the start, sorted so order does not matter.
		Assert.Equal(new[] { "BDD12", "BDD15", "BFD03", "BFD49" }, Progress.cars_available().OrderBy(id => id));
		Assert.True(S16Cars.Instance.IsS16Car("BFC51"));

		// the main menu: its screen, the top nav with the settings button and the coins, the MOTD of the title settings
		Assert.Equal("main", nav.CurrentScreen());
		Assert.True(nav.mainScreen.activeInHierarchy && nav.topNav.activeInHierarchy && nav.logo.activeSelf);
		Assert.False(nav.titleText.activeSelf);
		Assert.Equal("Settings", Text(nav.leftNavText.gameObject));
		// A fresh world starts at 0 coins.
		Assert.Equal("0", Text(GameObject.Find("CoinCountText")));
		MainScreenCtrl main = nav.mainScreen.GetComponent<MainScreenCtrl>();
		Assert.True(main.motd.activeSelf);
		Assert.StartsWith("Welcome back", main.motdContent.GetComponent<UILabel>().text);
		Type("click MotdCloseButton");
		Assert.False(main.motd.activeSelf);

		// the menu again (as after a race): no second boot, no second MOTD
		Loader.load_main();
		// Gives the reloaded menu a second to settle before the checks.
		TestWorld.RunUntil(() => false, 1f);
		nav = NavCtrl.Get();
		Assert.Equal("main", nav.CurrentScreen());
		Assert.False(nav.mainScreen.GetComponent<MainScreenCtrl>().motd.activeSelf);
		Assert.Single(TestWorld.Server.Events("boot_event"));

		// a later start when the title settings hold no message for the language: no empty popup, the last message kept
		string servers = Path.Combine(TestWorld.Repo, "stubs", "Servers"), folder = Directory.CreateTempSubdirectory("hw-servers-").FullName;
		// A copy of the title settings without the line for the English message.
		File.WriteAllLines(Path.Combine(folder, "title_settings.json"), File.ReadAllLines(Path.Combine(servers, "title_settings.json")).Where(line => !line.Contains("\"motd_eng\"")));
		// The content is linked rather than copied, so the new server serves the same files.
		Directory.CreateSymbolicLink(Path.Combine(folder, "content"), Path.Combine(servers, "content"));
		TestWorld.StopServer();
		TestWorld.StartServer(folder);
		nav = TestWorld.Relaunch(true);
		Assert.False(nav.mainScreen.GetComponent<MainScreenCtrl>().motd.activeSelf);
		Assert.StartsWith("Welcome back", eltero.UserData.GetString("lastMotd"));
	}

	[Fact]
	public void NavigatesScreensAndOverlaysForwardAndBackOnceTheTutorialLetsIt()
	{
		NavCtrl nav = TestWorld.StartGame();
		Type("click MotdCloseButton");

		// the tutorial's first step: log in; only the login button works
		Assert.Equal(TutorialCtrl.Steps.GotoLogin, TutorialCtrl.currentStep);
		// During the tutorial the play button leaves the screen as it is.
		Type("click MainPlayButton");
		Assert.Equal("main", nav.CurrentScreen());
		Type("click TopNavRightButton");
		Assert.True(nav.parentalOverlay.activeSelf);
		Type("click ParentalClose");
		Type("click TutorialSkip");
		Assert.Equal(TutorialCtrl.Steps.Done, TutorialCtrl.currentStep);

		// screens: forward, then back by the top nav's back button and by the hardware back key
		Type("click MainPlayButton");
		Assert.Equal("garage", nav.CurrentScreen());
		Assert.True(nav.garageScreen.activeSelf && !nav.mainScreen.activeSelf);
		Assert.Equal("Select a car", Text(nav.titleText));
		Assert.Equal("Back", Text(nav.leftNavText.gameObject));
		Type("click GaragePlay");
		Assert.Equal("environment", nav.CurrentScreen());
		Assert.Equal("Select a terrain", Text(nav.titleText));
		Type("click TopNavLeftButton");
		Assert.Equal("garage", nav.CurrentScreen());
		Type("key Escape");
		Assert.Equal("main", nav.CurrentScreen());
		Assert.True(nav.logo.activeSelf && !nav.titleText.activeSelf);
		Assert.Equal("Settings", Text(nav.leftNavText.gameObject));
		foreach (var (button, screen) in new[] { ("MainGarageButton", "cars"), ("MainCollectButton", "collect") })
		{
			Type("click " + button);
			Assert.Equal(screen, nav.CurrentScreen());
			Type("click TopNavLeftButton");
			Assert.Equal("main", nav.CurrentScreen());
		}

		// overlays over the main screen, closed by their buttons or by Escape
		Type("click TopNavLeftButton");
		Assert.True(nav.settingsOverlay.activeSelf);
		Type("key Escape");
		Assert.False(nav.settingsOverlay.activeSelf);
		foreach (var (button, overlay, close) in new[] { ("MainLegalButton", nav.legalOverlay, "SettingsCloseButton"),
			("MainMMButton", nav.mmOverlay, "MissionCloseButton"), ("StatsButton", nav.statsOverlay, "StatsClose"),
			("ScoreButton", nav.scoreOverlay, "LeaderboardClose") })
		{
			Type("click " + button);
			// The button's name is the assertion message, so a failure names the step.
			Assert.True(overlay.activeSelf, button);
			Type("click " + close);
			Assert.False(overlay.activeSelf, close);
		}
		Assert.Equal("main", nav.CurrentScreen());
	}

	[Fact]
	public void ProgressEarnedJustBeforeTheAppIsClosedIsThereAtTheNextStart()
	{
		TestWorld.StartGame();
		Type("click MotdCloseButton");
		Type("click TutorialSkip");
		Type("click MainCollectButton");
		// Entered on the collect screen, this unlocks BFF43.
		Keycode("bff43");
		// Coins after the scan's rewards; these must be the same after the restart.
		int coins = Coins;
		Type("quit");
		TestWorld.Restart(keepData: true);
		Assert.True(Progress.car_state("BFF43").unlocked);
		Assert.Equal(coins, Coins);
	}
}
