// Jobs 17 (settings), 18 (account), 19 (legal information), 20 (tutorial) and 24 (store purchase), through the
// Player's scenes and typed input, against the server stand-in in-process.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestWorld;

/// <summary>
/// Most tests start the game with TestWorld.StartGame and drive it through typed commands such as
/// click, type, key and wait. They then check the screens, the saved user data, the static tutorial
/// and login state, and the events recorded by the in-process server.
/// </summary>
public class AccountTests
{
	// the parental gate's code as a grown-up reads it (the number words shown), and typed
	static string GateCode()
	{
		// The array index is the digit, so the order of the words matters: "ZERO" must stay at 0
		// and "NINE" at 9.
		string[] words = { "ZERO", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE" };
		// Each shown word is matched against the translation of the ten keys in the current
		// language, which lets the gate also be passed after a language switch. For example, a
		// list reading the words for four, one and nine gives "419". A word that matches none
		// gives -1, which puts "-1" into the code.
		return string.Concat(Text("numberList").Split(", ").Select(word => Array.FindIndex(words, w => eltero.Language.Get(w) == word)));
	}

	/// <summary>
	/// Each digit is pressed as its own key object, so "419" clicks Key4, Key1 and then Key9.
	/// </summary>
	static void Keys(string code) { foreach (char c in code) Type("click Key" + c); }
	static void PassGate() { Keys(GateCode()); }

	/// <summary>
	/// The dropdown is opened through its Toggle object first, since the item to click is only
	/// reached after that.
	/// </summary>
	static void Pick(string dropdown, string item) { Type("click " + dropdown + "Toggle"); Type("click " + item); }

	// the registration form filled for the name Field1+Field2+Field3
	static void FillRegistration(string prefix, string main, string suffix)
	{
		// The three name parts join into one user name, so Nitro, Driver and 55 give
		// NitroDriver55, as the later checks of rightNav and the login expect.
		Pick("formRegisterUsernameField1", prefix);
		Pick("formRegisterUsernameField2", main);
		Pick("formRegisterUsernameField3", suffix);
		Pick("formRegisterBirthMonth", "MAR");
		Pick("formRegisterBirthDay", "14");
		Pick("formRegisterBirthYear", "2014");
		Pick("formRegisterSecretQ", "What is your favourite car?");
		// The typed fields come after the dropdowns. RegisterButton is clicked by the caller, so
		// this helper only fills the form.
		Type("type formRegisterPassword vroom123");
		Type("type formRegisterSecretA bumblebee");
	}

	[Fact]
	public void SettingsMuteChooseControlsSwitchLanguageAndResetProgress()
	{
		NavCtrl nav = TestWorld.StartGame();
		// English is restored in the finally even when an assertion fails midway, so a failure
		// does not leave French switched on.
		try
		{
			Type("click MotdCloseButton");
			Type("click TutorialSkip");
			// the controls asked before a first race, left by the back key; from the settings later they close, not play
			Type("click MainPlayButton");
			Type("click GaragePlay");
			Type("click EnvPodCityFullButton");
			Type("click EnvPodCitySoloButton");
			Type("click trackPodSmallPrefab(Clone)");
			Assert.True(nav.settingsOverlay.activeSelf);
			Type("key Escape");
			Type("click TopNavLeftButton");
			Type("click TopNavLeftButton");
			Assert.Equal("main", nav.CurrentScreen());

			// On main the left top button opens the settings overlay, which the next assertion
			// relies on.
			Type("click TopNavLeftButton");
			Assert.True(nav.settingsOverlay.activeSelf);
			Type("click audioButton");
			Assert.True(eltero.UserData.GetBoolean("Muted"));
			Type("click ControlsButton");
			SettingsCtrl settings = nav.settingsOverlay.GetComponent<SettingsCtrl>();
			// Reached from the settings, the controls screen shows its close button and hides the
			// play button, unlike the first-race path above.
			Assert.True(settings.closeButton.activeInHierarchy && !settings.playButton.activeSelf);
			Type("click controlsWheelRightButton");
			Assert.Equal("WheelRight", eltero.UserData.GetString("GameControls"));
			// The path form picks the close button under controlsScreen, which keeps it apart from
			// any other object with the same name.
			Type("click controlsScreen/closeButton");

			Type("click TopNavLeftButton");
			Type("click LanguageButton");
			Type("click Français");
			// Both top labels are checked, so the switch is seen on the settings label and on the
			// login label alike.
			Assert.Equal("Réglages", Text("leftNavText"));
			Assert.Equal("Connexion", Text("rightNav"));
			Type("click English");
			Assert.Equal("Settings", Text("leftNavText"));
			Type("click LanguageClose");

			// the reset: progress, controls and sound as new, the tutorial from its start
			Progress.PlayerState player = Progress.player_state();
			// Coins are set to a nonzero value first so that the reset to 0 can be observed.
			player.coins = 500;
			Progress.set_player_state(player);
			Type("click TopNavLeftButton");
			Type("click ResetButton");
			Type("click ResetConfirmButton");
			Assert.Equal(0, Progress.player_state().coins);
			Assert.False(SettingsCtrl.hasSetGameControls);
			Assert.False(eltero.UserData.GetBoolean("Muted"));
			Assert.Equal(TutorialCtrl.Steps.GotoLogin, TutorialCtrl.currentStep);
			Assert.False(nav.settingsOverlay.activeSelf);
		}
		finally { eltero.Language.SwitchLanguage(eltero.LanguageCode.ENG); }
	}

	[Fact]
	public void RegistersAChildSyncsAndSavesThenLogsOutAndInOnAnotherDevice()
	{
		NavCtrl nav = TestWorld.StartGame();
		Type("click MotdCloseButton");

		// the gate: wrong numbers refused, the right ones open the account overlay (the tutorial's login step)
		Type("click TopNavRightButton");
		// Adding 1 to the first digit modulo 10 always gives a wrong code of the right length, so
		// "419" becomes "519" and "9xx" becomes "0xx". Both calls read the same list because no
		// key has been pressed between them.
		Keys((GateCode()[0] - '0' + 1) % 10 + GateCode().Substring(1));
		Assert.Equal("PARENTAL_GATE_WRONG_CODE", nav.parentalOverlay.GetComponent<ParentalGateCtrl>().enterNumbersText.key);
		Assert.False(nav.accountOverlay.activeSelf);
		PassGate();
		Assert.True(nav.accountOverlay.activeSelf);
		Assert.Equal(TutorialCtrl.Steps.Login, TutorialCtrl.currentStep);

		// the registration form: the options from the server, checked before sending
		Type("click GoRegisterButton");
		// Sending an empty form must give the username error, which shows the form is checked
		// before anything goes to the server.
		Type("click RegisterButton");
		Assert.Equal(eltero.Language.Get("ACC_SELECT_USERNAME"), Text("errorText"));
		FillRegistration("Nitro", "Driver", "55");
		Type("click RegisterButton");
		// Login finishes asynchronously, so the state is polled and the Assert fails only if
		// RunUntil gives up.
		Assert.True(TestWorld.RunUntil(() => CalvirelRegistrationSystem.UserHasLoggedIn));
		Assert.Equal("NitroDriver55", Text("rightNav"));
		Type("click AccountClose");
		Assert.Equal(TutorialCtrl.Steps.GotoPlay, TutorialCtrl.currentStep);
		Type("click TutorialSkip");

		// a car scanned while signed in: synced to the account, the progress saved to the cloud
		Type("click MainCollectButton");
		Type("click CollectKeyCodeButton");
		Type("type bff43");
		Type("click CollectKeycodeOkButton");
		// Single fails the test unless exactly one available id lies outside the four listed, and
		// that one is taken as the scanned car.
		string car = Progress.cars_available().Single(id => !new[] { "BDD12", "BDD15", "BFD03", "BFD49" }.Contains(id));
		int coins = Progress.player_state().coins;
		Assert.True(coins > 0);
		// The sync is awaited with 20 ms sleeps and the longer limit 15, until some recorded
		// player_record event names the new car.
		Assert.True(TestWorld.RunUntil(() => { System.Threading.Thread.Sleep(20); return TestWorld.Server.Events("player_record").Any(e => e.ToString().Contains(car)); }, 15f));

		Type("click CarRewardCloseButton");
		Type("click TopNavLeftButton");
		Type("click TopNavRightButton");
		Type("click LogoutButton");
		Assert.True(TestWorld.RunUntil(() => !CalvirelRegistrationSystem.UserHasLoggedIn));
		Assert.Equal("Log in", Text("rightNav"));
		// After logout the local coins read 0, so the later equality with the saved count proves
		// they came back from the account.
		Assert.Equal(0, Progress.player_state().coins);

		// another device: the name is taken (suggestions offered), a wrong password refused, then the login
		nav = Relaunch(false);
		Type("click MotdCloseButton");
		Type("click TopNavRightButton");
		PassGate();
		Type("click GoRegisterButton");
		FillRegistration("Nitro", "Driver", "55");
		// RunUntil with a condition that is never true only lets one unit of time pass, giving the
		// server's name check a chance to answer; its result is ignored.
		TestWorld.RunUntil(() => false, 1f);
		Assert.Equal(eltero.Language.Get("ACC_SELECT_DIFFERENT_USERNAME"), Text("errorText"));
		Type("click formRegisterAlternativeUsernameButton");
		// The suggestion replaces the third name part, so its header no longer reads 55.
		Assert.NotEqual("55", Text("registerScreen/formRegisterUsernameField3/headerText"));
		Type("click GoLoginButton");
		Type("type formLoginUsername NitroDriver55");
		Type("type formLoginPassword wrong");
		Type("click LoginButton");
		// The refusal arrives asynchronously and is polled for through the shown error text.
		Assert.True(TestWorld.RunUntil(() => Text("errorText") == eltero.Language.Get("ACC_NO_MATCH")));
		Type("type formLoginPassword vroom123");
		Type("click LoginButton");
		// Both conditions are needed: logging in alone does not prove the car list has been
		// fetched from the account.
		Assert.True(TestWorld.RunUntil(() => CalvirelRegistrationSystem.UserHasLoggedIn && Progress.cars_available().Contains(car), 15f));
		Assert.Equal(coins, Progress.player_state().coins);
		Assert.True(TestWorld.RunUntil(() => TestWorld.Server.Events("collectors_api").Count > 0));
	}

	[Fact]
	public void ALegacyJanrainPlayerIsAskedToRegisterThroughTheGate()
	{
		TestWorld.StartGame();
		// The old-account key is set before main is loaded again, so the check made when the scene
		// loads finds it; the one-unit wait lets that check run.
		eltero.UserData.SetString("janrain.username", "oldracer");
		Host.LoadScene("main");
		TestWorld.RunUntil(() => false, 1f);
		NavCtrl nav = NavCtrl.Get();
		Assert.True(nav.newMRSRegistrationOverlay.activeSelf);
		Assert.Equal("oldracer", JanrainLegacy.Instance.OldUserToMerge);
		Type("click NewMRSRegister");
		Assert.False(nav.newMRSRegistrationOverlay.activeSelf);
		Assert.True(nav.parentalOverlay.activeSelf);
		// The old user is cleared on the singleton so that it does not stay set for later tests.
		JanrainLegacy.Instance.ClearOldUserToMerge();
	}

	[Fact]
	public void LegalTextsInThePlayersLanguagePagedWithLinksBehindTheGate()
	{
		NavCtrl nav = TestWorld.StartGame();
		// The log writer is swapped for a StringWriter further down, because opening a link is
		// observed only as a log line; the old writer is restored in the finally.
		TextWriter log = Host.LogWriter;
		var seen = new StringWriter();
		try
		{
			Type("click MotdCloseButton");
			Type("click TutorialSkip");
			Type("click MainLegalButton");
			Type("click eulaButton");
			// the EULA is over 2000 characters: a page of it shown, the other pages' place marked in bold
			string page = Text("legalText");
			// The page must start with the title, lack the later "Contact" text and end with the
			// bold marker, which together show that only the first page is displayed.
			Assert.StartsWith("[b]End User Licence Agreement[/b]", page);
			Assert.DoesNotContain("Contact", page);
			Assert.EndsWith("[b]" + new string('O', 40) + "[/b]", page);
			Type("click SettingsCloseButton");

			eltero.Language.SwitchLanguage(eltero.LanguageCode.FRA);
			Type("click MainLegalButton");
			Type("click privacyButton");
			Assert.StartsWith("[b]Déclaration de confidentialité[/b]", Text("legalText"));
			// The log capture starts only here, so the assertion below sees nothing but the link
			// opened after the gate.
			Host.LogWriter = seen;
			Type("click legalText");
			Assert.True(nav.parentalOverlay.activeSelf);
			PassGate();
			// The logged link carries the French language parameter, which shows the link follows
			// the player's language and opens only after the gate is passed.
			Assert.Contains("Application.OpenURL: http://corporate.example/EEA/privacy/index.aspx?lang=France", seen.ToString());
		}
		finally
		{
			Host.LogWriter = log;
			eltero.Language.SwitchLanguage(eltero.LanguageCode.ENG);
		}
	}

	[Fact]
	public void TutorialFollowedStepByStepReachesItsEndAndStaysDoneAfterARestart()
	{
		NavCtrl nav = TestWorld.StartGame();
		Type("click MotdCloseButton");
		Type("click MainGarageButton");
		// At the tutorial's first step the garage button leaves the player on main; the challenges
		// banner below is held back in the same way and does not open the gate.
		Assert.Equal("main", nav.CurrentScreen());
		Type("click TopNavRightButton");
		PassGate();
		Assert.Equal(TutorialCtrl.Steps.Login, TutorialCtrl.currentStep);
		Type("click AccountClose");
		Assert.Equal(TutorialCtrl.Steps.GotoPlay, TutorialCtrl.currentStep);
		Type("click MainCollectButton");
		Type("click ChallengesBanner");
		Assert.Equal("main", nav.CurrentScreen());
		Assert.False(nav.parentalOverlay.activeSelf);
		Type("click MainPlayButton");
		// The tutorial advances asynchronously after the click, so the step is polled rather than
		// read at once.
		Assert.True(TestWorld.RunUntil(() => TutorialCtrl.currentStep == TutorialCtrl.Steps.GotoEnvironment));
		Type("click GaragePlay");
		Assert.True(TestWorld.RunUntil(() => TutorialCtrl.currentStep == TutorialCtrl.Steps.GotoTracks));
		Type("click EnvPodRaceFullButton");
		// The full race pod does not move the player on from the environment screen during this
		// step.
		Assert.Equal("environment", nav.CurrentScreen());

		// the tutorial's race, left by the pause menu; then the car code it asks for ends it
		Type("click EnvPodCityFullButton");
		Type("click EnvPodCitySoloButton");
		Type("click trackPodSmallPrefab(Clone)");
		// The first press of play brings up the controls choice; a second press after choosing the
		// arrows loads the track.
		Type("click playButton");
		Type("click controlsArrowsButton");
		Type("click playButton");
		Assert.True(TestWorld.RunUntil(() => Application.loadedLevelName == "track"));
		Type("wait 4");
		Type("click pause_button");
		Type("click quit_button");
		// The NavCtrl is fetched again after leaving the race rather than reused from before it.
		nav = NavCtrl.Get();
		Assert.Equal(TutorialCtrl.Steps.GotoScan, TutorialCtrl.currentStep);
		Type("click MainCollectButton");
		Assert.Equal(TutorialCtrl.Steps.GotoSMSCode, TutorialCtrl.currentStep);
		Keycode("bff43");
		Assert.Equal(TutorialCtrl.Steps.Done, TutorialCtrl.currentStep);

		// still done after a restart on the same device
		nav = Relaunch(true);
		Assert.Equal(TutorialCtrl.Steps.Done, TutorialCtrl.currentStep);
		// Besides the stored step, the tutorial object itself stays inactive after the restart.
		Assert.False(nav.tutorialCtrl.activeSelf);
	}

	[Fact]
	public void AStorePurchaseIsRefusedByTheStoreOrWithoutInternet()
	{
		TestWorld.StartGame();	// nothing in the game calls the store: its public call, as a script would make it
		// The manager is attached to a fresh GameObject and called with a null callback, so only
		// its IsBusy flag and the popup show the outcome.
		StorePurchaseMgr store = new GameObject("store").AddComponent<StorePurchaseMgr>();
		store.Purchase("car_pack", null);
		// Both conditions are polled together: the manager must no longer be busy and the GUI must
		// have drawn the popup's OK button.
		Assert.True(TestWorld.RunUntil(() => !store.IsBusy && GUI.Drawn.Contains("button: OK")));
		Assert.Equal("Oops!", eltero.PopupMgr.Title);
		Assert.StartsWith("Could not complete purchase.", eltero.PopupMgr.Text);
		Assert.False(eltero.StoreMgr.IsPurchased("car_pack"));
		Type("click OK");
		Assert.False(eltero.PopupMgr.PopupIsShowing);

		// Reachability is set to none for the second attempt and restored in the finally, so later
		// steps and tests have a network again even after a failure.
		Host.Reachability = NetworkReachability.NotReachable;
		try
		{
			store.Purchase("car_pack", null);
			Assert.True(TestWorld.RunUntil(() => !store.IsBusy && GUI.Drawn.Contains("button: OK")));
			Assert.StartsWith("We cannot reach the internet.", eltero.PopupMgr.Text);
		}
		finally { Host.Reachability = NetworkReachability.ReachableViaLocalAreaNetwork; }
		// The second popup is closed only after the network is back.
		Type("click OK");
	}
}
