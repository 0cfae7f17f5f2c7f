/*
 * Builds the main menu scene in code rather than from a saved scene. Build registers the Parts
 * field table with SceneKit, makes the two cameras and the NavCtrl root with its top nav, then
 * reads the Screens table to make each screen or overlay with its controllers, buttons and hooks.
 * Next it makes the repeated pieces by hand: environment pods, Fast Four buttons, tutorial texts,
 * car pods and toggles. Only after that do the two SceneKit.Fill calls run. Everything below them
 * reads fields that Fill set, so that wiring must stay after Fill.
 */
using System;
using UnityEngine;

// The "main" scene: NavCtrl with its screens and overlays, the top nav and the tutorial. Each screen or overlay is an
// object with its controller, the OBROZO buttons its ButtonClick switches on and the NGUI buttons whose hooks call its
// public methods; SceneKit.Fill makes the rest from the inspector fields, as Parts below says.
public static class MainScene
{
	// NavCtrl field | controller | OBROZO buttons ("a/b/Name": under a/b) | NGUI buttons "Name=Method" or "Name=Method(arg)"
	static readonly string[] Screens =
	{
		"mainScreen | MainScreenCtrl TutorialRefresh | MainPlayButton MainGarageButton MainCollectButton ChallengesBanner/MainChallengesHubButton MainMMButton MainLegalButton MainMoreGames | motd/MotdCloseButton=MotdClose ChallengesBanner=GoToChallengesHub StatsButton=ShowStatsOverlay StatsButtonChina=ShowStatsOverlay ScoreButton=ShowScoreOverlay PrivacyButton=ShowPrivacyOverlay",
		"environmentScreen | EnvironmentScreenCtrl | | ",
		"tracksScreen | TracksScreenCtrl | buyOverlay/buyMainOverlay/TrackBuyConfirmButton buyOverlay/buyMainOverlay/TrackBuyCancelButton buyOverlay/buyFailureOverlay/TrackBuyCloseButton | ",
		"garageScreen | GarageController | GarageStatsButton GarageBuyButton GarageScoreButton GarageUpgradeButton GarageAllCarsButton GarageCycleLeft GarageCycleRight GaragePlay GarageCarDrag | garageNGUI/GarageScan=GoScan garageNGUI/GarageCollection=GoCollection garageNGUI/GarageRace=GoRace garageNGUI/SpeedStat=ShowUpgradeConfirm(this) garageNGUI/AccelStat=ShowUpgradeConfirm(this) garageNGUI/SteerStat=ShowUpgradeConfirm(this) garageNGUI/DurabilityStat=ShowUpgradeConfirm(this) upgradeButton=UpgradeConfirm errorModal/ErrorOk=HideErrorModal",
		"collectScreen | CollectCtrl | collectMethod/CollectKeyCodeButton collectMethod/CollectQrCodeButton collectMethod/CollectQrCodeHelpButton collectKeycode/CollectKeycodeOkButton collectKeycode/CollectKeycodeCancelButton collectFailure/CollectFailureTryAgainButton CollectCloseButton | ",
		"carsScreen | CollectionCtrl | | pagePrev=PrevPage pageNext=NextPage",
		"challengesHubScreen | ChallengesHubCtrl | ChallengesHubButton_WELMELOR ChallengesHubButton_FastFour | ",
		"challengesScreen | ChallengesCtrl | ChallengesNextPageButton ChallengesPreviousPageButton | ",
		"fastFourChallengeScreen | FastFourChallengeCtrl | | ",
		"accountOverlay | AccountCtrl | | AccountClose=Close loginScreen/LoginButton=Login loginScreen/GoRegisterButton=GoRegister registerScreen/RegisterButton=Register registerScreen/GoLoginButton=GoLogin registerScreen/formRegisterAlternativeUsernameButton=OnNextAlternativeUsername registerScreen/formRegisterAlternativeUsernameButton/PrevUsername=OnPrevAlternativeUsername",
		"logoutOverlay | LogoutCtrl | | LogoutClose=DoClose LogoutButton=DoLogout",
		"settingsOverlay | SettingsCtrl | | mainScreen/SettingsClose=Close controlsScreen/closeButton=Close controlsScreen/playButton=TrackPlay mainScreen/ControlsButton=GoControls mainScreen/LanguageButton=GoLanguage mainScreen/ResetButton=GoReset resetScreen/ResetConfirmButton=ResetProgressButton resetScreen/ResetCancel=Close languageScreen/LanguageClose=Close",
		"mmOverlay | MMCtrl | MissionCloseButton rewardScreen/MMRewardNextButton introScreen/MMStartButton | progressScreen/MMProgressClose=Close",
		"newMRSRegistrationOverlay | NewMRSSystemNotificationOverlay | | NewMRSClose=OnCloseButton NewMRSRegister=OnRegisterButton",
		"legalOverlay | LegalInfoCtrl | SettingsCloseButton SettingsPrivacyStatementButton | privacyButton=ShowPrivacy eulaButton=ShowEula fullPrivacyButton=openPrivacyLink",
		"statsOverlay | GarageStatsCtrl | | StatsClose=Close selectorScreen/MyStatsButton=GoPlayerStats selectorScreen/AchievementsButton=GoAchivements",
		"scoreOverlay | LeaderboardCtrl | | LeaderboardClose=Close",
		"trackUnlockOverlay | TrackUnlockCtrl | | TrackUnlockClose=Close playButton=GoPlay",
		"s16NotificationOverlay | S16Notification | | S16Close=OnCloseButton",
		"parentalOverlay | ParentalGateCtrl | | ParentalClose=Close Key0=KeyPadClick(0) Key1=KeyPadClick(1) Key2=KeyPadClick(2) Key3=KeyPadClick(3) Key4=KeyPadClick(4) Key5=KeyPadClick(5) Key6=KeyPadClick(6) Key7=KeyPadClick(7) Key8=KeyPadClick(8) Key9=KeyPadClick(9)",	// last: drawn over the overlays that open it
	};

	// the buttons of the controllers inside screens and overlays (made under each object holding one, once Fill made them)
	static readonly string[] Inner =
	{
		"GarageBuyCtrl | mainScreen/CarCitySelectorButton mainScreen/CarRaceSelectorButton mainScreen/CarWorkshopSelectorButton mainScreen/CarOffroadSelectorButton mainScreen/GarageBuyConfirmButton mainScreen/GarageBuyCloseButton failureScreen/GarageBuyCancelButton successScreen/GarageBuyCloseButton",
		"GarageUpgradeCtrl | mainScreen/GarageUpgradeConfirmButton mainScreen/GarageUpgradeCloseButton failureScreen/GarageUpgradeCancelButton successScreen/GarageUpgradeCloseButton",
		"UpgradeStatLineCtrl | UpgradeStatLineButton",
		"CarRewardCtrl | CarRewardCloseButton",
	};

	// What the other inspector fields hold (SceneKit.Parts)
	const string Parts = @"
		colliderOverlay: ! BoxCollider2D
		ColliderOverlay: ! BoxCollider2D
		OBROZOButtonBehavior.controller: -
		OBROZOButtonBehavior.tutorialCtrl: -
		tutorialCtrl: =tutorialCtrl
		NavCtrl.otherCams: =UICamera
		NavCtrl.inactiveOnStart: =motd
		NavCtrl.rootObjects: =NavCtrl
		NavCtrl.tutorialCtrl: TutorialCtrl
		MainScreenCtrl.pods: OBROZOLayout
		MainScreenCtrl.raceButton: =MainPlayButton
		MainScreenCtrl.garageButton: =MainGarageButton
		MainScreenCtrl.collectButton: =MainCollectButton
		MainScreenCtrl.challengesHubButton: =ChallengesBanner
		TutorialCtrl.challengesButton: =ChallengesBanner
		MainScreenCtrl.missionMadnessButton: =MainMMButton
		MainScreenCtrl.motd: MotdCtrl
		MainScreenCtrl.motdContent: ^motd UILabel
		EnvironmentScreenCtrl.darkenButtons: =EnvPodRace, =EnvPodWorkshop, =EnvPodOffRoad
		EnvironmentScreenCtrl.emphasizeButtons: =EnvPodCityFullButton
		EnvironmentScreenCtrl.emphasizeStep2Buttons: =EnvPodCitySoloButton
		TracksScreenCtrl.tracksContainers: OBROZOLayout, OBROZOLayout
		TracksScreenCtrl.trackPodSmallPrefab: +TrackPodSmallButton TrackPodSmallCtrl OBROZOLayout
		TracksScreenCtrl.buyCostText: ^buyOverlay/buyMainOverlay TextMesh
		TrackPodSmallCtrl.trackTitleTextMesh: ^descriptionOverlay TextMesh, ^costOverlay TextMesh
		TrackPodSmallCtrl.costTextMesh: ^costOverlay TextMesh
		TrackPodSmallCtrl.stars: x3 StarCtrl SpriteRenderer
		StarCtrl.fill: SpriteRenderer
		GarageController.upgradeText: ^upgradeButton UILabel
		GarageController.collectionCountText: ^garageNGUI UILabel
		GarageController.statDurability: ^garageNGUI/DurabilityStat UILabel
		GarageController.statAcceleration: ^garageNGUI/AccelStat UILabel
		GarageController.statSteering: ^garageNGUI/SteerStat UILabel
		GarageController.statSpeed: ^garageNGUI/SpeedStat UILabel
		GarageController.bonusText: TextMesh
		GarageController.segmentText: TextMesh OBROZOText
		GarageController.statsOverlay: =statsOverlay
		GarageController.leaderboardOverlay: =scoreOverlay
		GarageController.upgradeOverlay: GarageUpgradeCtrl
		GarageController.buyOverlay: GarageBuyCtrl
		GarageController.scannedCarParticles: ParticleSystem
		GarageController.carObjects: x2 CarImagePreview TextMesh
		GarageController.tutorialButtons: =GarageCycleLeft, =GarageCycleRight, =GaragePlay
		CarImagePreview.imageNode: SpriteRenderer BoxCollider2D
		CarImagePreview.loadingText: ! TextMesh UILabel
		GarageUpgradeCtrl.speedUpgradeLine: UpgradeStatLineCtrl
		GarageUpgradeCtrl.durabilityUpgradeLine: UpgradeStatLineCtrl
		GarageUpgradeCtrl.accelerationUpgradeLine: UpgradeStatLineCtrl
		GarageUpgradeCtrl.steeringUpgradeLine: UpgradeStatLineCtrl
		UpgradeStatLineCtrl.statText: TextMesh
		UpgradeStatLineCtrl.upgradeAmountText: TextMesh
		GarageBuyCtrl.failureText: ^failureScreen TextMesh OBROZOText
		GarageBuyCtrl.successCarSprite: ^successScreen SpriteRenderer CarImagePreview
		GarageBuyCtrl.successCarText: ^successScreen TextMesh
		GarageBuyCtrl.tierAButton: ^mainScreen @GarageBuyTierAButton
		GarageBuyCtrl.tierBButton: ^mainScreen @GarageBuyTierBButton
		GarageBuyCtrl.tierCButton: ^mainScreen @GarageBuyTierCButton
		GarageBuyCtrl.tierDButton: ^mainScreen @GarageBuyTierDButton
		GarageBuyCtrl.tierEButton: ^mainScreen @GarageBuyTierEButton
		GarageBuyCtrl.tierACostText: TextMesh
		GarageBuyCtrl.tierBCostText: TextMesh
		GarageBuyCtrl.tierCCostText: TextMesh
		GarageBuyCtrl.tierDCostText: TextMesh
		GarageBuyCtrl.tierECostText: TextMesh
		CollectCtrl.collectSuccess: CarRewardCtrl
		CollectCtrl.collectedCarFailureText: ^collectFailure TextMesh OBROZOText
		CollectCtrl.keycodeField: ^keycodeNGUI UIInput
		CollectCtrl.keycodeNGUIinput: =keycodeField
		CollectCtrl.keycodeErrorText: ^collectKeycode TextMesh OBROZOText
		CollectCtrl.qrButton: =CollectQrCodeButton
		CollectCtrl.keycodeButton: =CollectKeyCodeButton
		CollectCtrl.helpButton: =CollectQrCodeHelpButton
		CollectCtrl.qrCodeTutorialPrefab: ! QRIntroHelp
		CollectCtrl.qrCodeTutorialOverlay: !
		CollectCtrl.unavailable_coins_text: ^collectCoins TextMesh
		QRIntroHelp.qrAnimGroup: Animation QRAnimationGroup
		QRAnimationGroup.qrIntroHelp: =qrCodeTutorialPrefab
		CarRewardCtrl.car: SpriteRenderer CarImagePreview
		CarRewardCtrl.textCongrats: TextMesh OBROZOText
		CarRewardCtrl.textCarName: TextMesh OBROZOText
		CarRewardCtrl.playButton: @CarRewardRaceButton
		CarRewardCtrl.okButton: @CarRewardOkButton
		StarburstEffect.particles: ParticleSystem MeshRenderer
		CarRewardCtrl.starburstStandard: StarburstEffect
		CarRewardCtrl.starburstTreasureHunt: StarburstEffect
		CollectionCtrl.grids: =grid0, =grid1
		CollectionCarPodSmallCtrl.carText: UILabel
		CollectionCarPodSmallCtrl.carSprite: UITexture
		CollectionCtrl.costText: ^selectedCar/purchaseView
		CollectionCtrl.carView: ^selectedCar
		CollectionCtrl.purchaseView: ^selectedCar
		CollectionCtrl.errorView: ^selectedCar UILabel UILocalize
		CollectionCtrl.goldenCarNotAvailErrorView: ^selectedCar SpriteRenderer
		CollectionCtrl.selectedCarGarageButton: ^selectedCar/carView
		CollectionCtrl.selectedCarRaceButton: ^selectedCar/carView
		CollectionCtrl.selectedCarBuyButton: ^selectedCar/carView
		CollectionCtrl.selectedCarScanButton: ^selectedCar/carView
		DropDownMenu.MenuItemPrefab: DropDownMenuItem
		DropDownMenu.headerToggle: UIToggle BoxCollider
		DropDownMenuItem.label: UILabel UILocalize
		DropDownMenu.firstSelectedItem: -
		DropDownMenu.optionalDefaultHeader: -
		ChallengesCtrl.carRewardOverlay: ! CarRewardCtrl
		ChallengesCtrl.challengeImageSprites: x8 sprite
		ChallengesCtrl.challengeTick: SpriteRenderer
		OBROZOToggleBehavior.onSprite: sprite
		OBROZOToggleBehavior.offSprite: sprite
		FastFourChallengeCtrl.carRewardCtrl: ! CarRewardCtrl
		FastFourChallengeCtrl.Buttons: =FastFourBFV67, =FastFourCGN47, =FastFourBFV68, =FastFourBFV69
		FastFourChallengeCtrlButton.Cover: SpriteRenderer
		FastFourChallengeCtrlButton.Footer: TextMesh
		AccountCtrl.loginSuccessScreen: LoginSuccess
		AccountCtrl.formRegisterUsernameField1: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterUsernameField2: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterUsernameField3: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterBirthMonth: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterBirthDay: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterBirthYear: ^registerScreen DropDownMenu
		AccountCtrl.formRegisterSecretQ: ^registerScreen DropDownMenu
		AccountCtrl.errorText: UILabel
		AccountCtrl.formRegisterAlternativeUsernameButton: =formRegisterAlternativeUsernameButton
		AccountCtrl.formLoginUsername: ^loginScreen UIInput
		AccountCtrl.formLoginPassword: ^loginScreen UIInput
		AccountCtrl.formRegisterPassword: ^registerScreen UIInput
		AccountCtrl.formRegisterSecretA: ^registerScreen UIInput
		SettingsCtrl.audioButton: ^mainScreen UIToggle UIButton BoxCollider
		SettingsCtrl.audioOnIcon: ^mainScreen
		SettingsCtrl.controlsWheelLeftButton: ^controlsScreen UIToggle UIButton BoxCollider OBROZOButtonBehavior
		SettingsCtrl.controlsWheelRightButton: ^controlsScreen UIToggle UIButton BoxCollider OBROZOButtonBehavior
		SettingsCtrl.controlsArrowsButton: ^controlsScreen UIToggle UIButton BoxCollider OBROZOButtonBehavior
		SettingsCtrl.closeButton: ^controlsScreen
		SettingsCtrl.playButton: ! ^controlsScreen
		SettingsCtrl.langGrid: ^languageScreen UIGrid
		SettingsCtrl.languageScreen: SettingsLanguageScreen
		SettingsLanguageScreen.LanguageGrid: =langGrid
		SettingsLanguage.unselectedLabel: UILabel
		SettingsLanguage.selectedLabel: UILabel
		MMCtrl.missionNGUI: !
		MMCtrl.rewardCtrl: ^rewardScreen MMRewardCtrl
		MMCtrl.progressScreen: UIGrid
		MMBadge.questionSprite: SpriteRenderer
		MMBadge.badgeSprite: SpriteRenderer
		MMRewardCtrl.badges: x5 !
		MMRewardCtrl.cars: x5 !
		ParentalGateCtrl.enterNumbersText: UILabel UILocalize
		LegalInfoCtrl.legalText: UILabel BoxCollider UIDragScrollView LegaleseText
		UIDragScrollView.scrollView: =scrollView
		LegalInfoCtrl.privacyButton: UIButton
		LegalInfoCtrl.privacy_en: legal/privacy_en
		LegalInfoCtrl.privacy_de: legal/privacy_de
		LegalInfoCtrl.privacy_fr: legal/privacy_fr
		LegalInfoCtrl.privacy_es: legal/privacy_es
		LegalInfoCtrl.privacy_pt: legal/privacy_pt
		LegalInfoCtrl.eula_ios: legal/eula_ios
		LegalInfoCtrl.eula_google: legal/eula_google
		LegalInfoCtrl.eulaButton: UIButton
		GarageStatsCtrl.playerStatsScreen: PlayerStatsCtrl
		GarageStatsCtrl.achievementsScreen: AchievementsCtrl
		PlayerStatsCtrl.statContainer: UIGrid
		PlayerStatsCtrl.statPrefab: StatLineCtrl
		PlayerStatsCtrl.favoriteCar: UITexture
		PlayerStatsCtrl.favoriteCarName: UILabel
		PlayerStatsCtrl.achievementPrefab: UIToggle UILabel UILocalize
		PlayerStatsCtrl.achievementContainer: UIGrid
		AchievementsCtrl.grid: UIGrid
		AchievementsCtrl.achievementPrefab: UIToggle UILabel UILocalize
		StatLineCtrl.statName: UILabel UILocalize
		StatLineCtrl.statValue: UILabel
		LeaderboardCtrl.leaderboardLineContainer: UIGrid
		LeaderboardCtrl.leaderboardLinePrefab: LeaderboardLine
		LeaderboardLine.rankText: UILabel
		LeaderboardLine.playerText: UILabel
		LeaderboardLine.timeText: UILabel
		TrackUnlockCtrl.objectiveDescription: UILabel
		TrackUnlockCtrl.trackNameLabel: UILabel
		TrackUnlockCtrl.playButton: UIButton
		CoinCountCtrl.CoinCountText: TextMesh
		TutorialCtrl.stepGotoLogin.emphasizedButtons: =TopNavRightButton
		TutorialCtrl.stepGotoLogin.disabledButtons: =MainPlayButton, =MainGarageButton, =MainCollectButton, =MainChallengesHubButton, =MainMMButton, =MainLegalButton, =TopNavLeftButton, =ChallengesBanner
		TutorialCtrl.stepGotoLogin.instructions: =TutLogin
		TutorialCtrl.stepLogin.instructions: =TutLoginForm
		TutorialCtrl.stepGotoPlay.emphasizedButtons: =MainPlayButton
		TutorialCtrl.stepGotoPlay.disabledButtons: =MainGarageButton, =MainCollectButton, =MainChallengesHubButton, =MainMMButton, =ChallengesBanner
		TutorialCtrl.stepGotoPlay.instructions: =TutPlay
		TutorialCtrl.stepGotoEnvironment.emphasizedButtons: =GaragePlay
		TutorialCtrl.stepGotoEnvironment.instructions: =TutCar
		TutorialCtrl.stepGotoTracks.emphasizedButtons: =EnvPodCityFullButton, =EnvPodCitySoloButton
		TutorialCtrl.stepGotoTracks.disabledButtons: =EnvPodRace, =EnvPodWorkshop, =EnvPodOffRoad
		TutorialCtrl.stepGotoTracks.instructions: =TutEnvironment
		TutorialCtrl.stepGotoTracks.instructionsPart2: =TutMode
		TutorialCtrl.stepGotoRaceTrack.instructions: =TutTrack
		TutorialCtrl.stepGotoScan.emphasizedButtons: =MainCollectButton
		TutorialCtrl.stepGotoScan.disabledButtons: =MainPlayButton, =MainGarageButton, =MainChallengesHubButton, =MainMMButton, =ChallengesBanner
		TutorialCtrl.stepGotoScan.instructions: =TutCollect
		TutorialCtrl.stepGotoSMSCode.emphasizedButtons: =CollectKeyCodeButton
		TutorialCtrl.stepGotoSMSCode.disabledButtons: =CollectQrCodeButton, =CollectQrCodeHelpButton
		TutorialCtrl.stepGotoSMSCode.instructions: =TutGoKeycode
		TutorialCtrl.stepSMSCode.emphasizedButtons: =CollectKeycodeOkButton, =CollectKeycodeCancelButton, =CollectFailureTryAgainButton
		TutorialCtrl.stepSMSCode.instructions: =TutKeycode
	";

	// the tutorial's instruction texts (objects the steps turn on)
	static readonly string[] Instructions = { "TutLogin LOGIN", "TutLoginForm LOGIN", "TutPlay MAIN_PLAY", "TutCar TUT_CHOOSE_CAR", "TutEnvironment TUT_CHOOSE_ENVIRONMENT",
		"TutMode TUT_CHOOSE_ENVIRONMENT", "TutTrack TUT_CHOOSE_TRACK", "TutCollect MAIN_COLLECT", "TutGoKeycode TUT_GO_KEYCODE", "TutKeycode TUT_KEYCODE" };

	/// <summary>
	/// The order of steps matters. Parts names objects this method makes, such as MainPlayButton,
	/// EnvPodCityFullButton, grid0 and tutorialCtrl, so they exist before Fill runs. Code that
	/// reads filled fields, such as cars.carsFiltersDropdown, legalText and headerToggle, runs only
	/// after Fill.
	/// </summary>
	public static void Build()
	{
		// The table has to be registered before the Fill calls near the end of Build, because Fill
		// reads it to decide what each inspector field holds.
		SceneKit.AddParts( Parts );
		GameObject cam = SceneKit.Make( "Main Camera", null, typeof( Camera ) );
		cam.tag = "MainCamera";
		// For an orthographic camera this is half the visible height in world units, so the scene
		// spans 7.68 units top to bottom whatever the screen size.
		cam.GetComponent<Camera>().orthographicSize = 3.84f;
		// The object name matters: Parts sets NavCtrl.otherCams to "=UICamera", which refers to
		// this object.
		SceneKit.Make( "UICamera", null, typeof( Camera ), typeof( UICamera ) );
		GameObject root = SceneKit.Make( "NavCtrl", null, typeof( NavCtrl ) );
		// Parts sets NavCtrl.rootObjects to "=NavCtrl", which refers to this root object by its
		// name.
		root.tag = "NavCtrl";
		// The screens loop below stores each screen in a field of this component, and later steps
		// read them back from it (nav.environmentScreen, nav.carsScreen and so on).
		NavCtrl nav = root.GetComponent<NavCtrl>();

		// the top nav: settings/back on the left, login on the right, the title or the logo, the coins
		GameObject top = SceneKit.Make( "topNav", root, typeof( TopNavCtrl ) );
		nav.topNav = top;
		// The label's parent is the object SceneKit.Button returns, so the text sits under the
		// button and moves and hides with it.
		nav.leftNavText = Text( "leftNavText", SceneKit.Button( "TopNavLeftButton", top ) ).GetComponent<OBROZOText>();
		nav.rightNav = Text( "rightNav", SceneKit.Button( "TopNavRightButton", top ) );
		nav.titleText = Text( "titleText", top );
		nav.logo = SceneKit.Make( "logo", top, typeof( SpriteRenderer ) );
		nav.topNavBg = SceneKit.Make( "topNavBg", top, typeof( SpriteRenderer ) );
		GameObject coins = SceneKit.Make( "CoinCount", top, typeof( CoinCountCtrl ) );
		SceneKit.Button( "CheatAddCoins", coins );

		// Each line has four '|' columns. For example, "carsScreen | CollectionCtrl | |
		// pagePrev=PrevPage pageNext=NextPage" makes the object carsScreen with a CollectionCtrl
		// and no OBROZO buttons, because the third column is blank. It then hooks pagePrev to
		// PrevPage and pageNext to NextPage.
		foreach ( string line in Screens )
		{
			string[] col = line.Split( '|' );
			// A line can name more than one component. mainScreen gets both MainScreenCtrl and
			// TutorialRefresh. Repeated spaces give no empty names, because of RemoveEmptyEntries.
			string[] head = col[1].Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			GameObject screen = SceneKit.Make( col[0].Trim(), root );
			// Names are looked up by their full name in the assembly that holds NavCtrl. A table
			// entry must therefore be a type from that assembly, written with its namespace if it
			// has one.
			foreach ( string type in head ) screen.AddComponent( typeof( NavCtrl ).Assembly.GetType( type ) );
			// The first column must match a public instance field of NavCtrl exactly. Otherwise
			// GetField returns null and SetValue throws a NullReferenceException. Later steps read
			// nav.environmentScreen and similar fields, so they depend on this assignment.
			typeof( NavCtrl ).GetField( screen.name ).SetValue( nav, screen );
			// Each path may hold '/' parts. The Button helper below splits it into the parent path
			// and the button's own name.
			foreach ( string path in Words( col[2] ) ) Button( screen, path );
			foreach ( string hook in Words( col[3] ) )
			{
				// Splitting on '=', '(' and ')' gives the path, the method and an optional
				// argument. "garageNGUI/SpeedStat=ShowUpgradeConfirm(this)" gives
				// ["garageNGUI/SpeedStat", "ShowUpgradeConfirm", "this", ""]: its length is 4, so
				// the argument is "this". "MotdCloseButton=MotdClose" gives two parts, so the
				// argument is null. "Key3=KeyPadClick(3)" passes "3".
				string[] kv = hook.Split( '=', '(', ')' );
				// The hook's target is the screen object itself, so the method must be a public
				// method of one of the controllers the line added.
				SceneKit.Hook( screen, kv[0], screen, kv[1], kv.Length > 2 ? kv[2] : null );
			}
		}

		// the environment pods (the city's buttons have names of their own: the tutorial permits them)
		foreach ( TrackResourceManager.Environment env in Enum.GetValues( typeof( TrackResourceManager.Environment ) ) )
		{
			// This needs environmentScreen, which the screens loop has already set. One pod is
			// made for each value of the enum, named "EnvPod" plus the value's name.
			EnvPodCtrl pod = SceneKit.Make( "EnvPod" + env, nav.environmentScreen, typeof( EnvPodCtrl ) ).GetComponent<EnvPodCtrl>();
			// Parts and the tutorial steps refer to "EnvPodCityFullButton" and
			// "EnvPodCitySoloButton" by name. The other environments' pods share the plain names
			// "EnvPodFullButton" and "EnvPodSoloButton", and every pod has "EnvPodVersusButton".
			string prefix = env == TrackResourceManager.Environment.City ? "EnvPodCity" : "EnvPod";
			pod.environment = env;
			pod.fullButton = SceneKit.Button( prefix + "FullButton", pod.gameObject );
			pod.soloButton = SceneKit.Button( prefix + "SoloButton", pod.gameObject );
			pod.versusButton = SceneKit.Button( "EnvPodVersusButton", pod.gameObject );
		}

		// the Fast Four: the four mission cars, each raced for
		foreach ( string car in new[] { "BFV67", "CGN47", "BFV68", "BFV69" } )
		{
			// The object names "FastFour" plus the car id must match Parts'
			// FastFourChallengeCtrl.Buttons list: =FastFourBFV67, =FastFourCGN47, =FastFourBFV68
			// and =FastFourBFV69.
			FastFourChallengeCtrlButton ff = SceneKit.Make( "FastFour" + car, nav.fastFourChallengeScreen, typeof( FastFourChallengeCtrlButton ) ).GetComponent<FastFourChallengeCtrlButton>();
			ff.CarId = car;
			ff.LockedText = "?";
			SceneKit.Button( "FastFourChallengeCtrlButton", ff.gameObject );
		}

		// Parts sets tutorialCtrl fields to "=tutorialCtrl", which refers to this object's name.
		GameObject tutorial = SceneKit.Make( "tutorialCtrl", root, typeof( TutorialCtrl ) );
		// A "TutorialSkip" button under the tutorial object calls its own SkipTutorial method,
		// with no argument.
		SceneKit.Hook( tutorial, "TutorialSkip", tutorial, "SkipTutorial" );
		foreach ( string line in Instructions )
		{
			// Each entry is "ObjectName TOKEN". For example, "TutCar TUT_CHOOSE_CAR" makes the
			// text object TutCar showing the TUT_CHOOSE_CAR string.
			string[] w = line.Split( ' ' );
			Text( w[0], tutorial ).GetComponent<OBROZOText>().localizationToken = w[1];
			// Each text starts hidden, and the tutorial steps (through Parts' "instructions"
			// entries) turn on the one they need. Find looks the object up by the name just made,
			// so these names must stay unique in the scene.
			SceneKit.Find( w[0] ).SetActive( false );
		}

		// the car pods of the collection (two grids of four, as the pages hold eight) and the selected car
		CollectionCtrl cars = nav.carsScreen.GetComponent<CollectionCtrl>();
		// The integer division i / 4 puts pods 0 to 3 in grid0 and pods 4 to 7 in grid1. Parts
		// refers to these as CollectionCtrl.grids: =grid0, =grid1.
		for ( int i = 0; i < 8; i++ )
		{
			// The first pod of each grid creates the grid, and the next three find it by name.
			GameObject grid = SceneKit.Find( "grid" + i / 4, nav.carsScreen ) ?? SceneKit.Make( "grid" + i / 4, nav.carsScreen, typeof( UIGrid ) );
			grid.GetComponent<UIGrid>().maxPerLine = 4;
			GameObject pod = CarPod( "pod" + i, grid, true );
			// The hook on each pod, under its grid, calls CarPodClick on the cars screen and
			// passes "this", so the controller learns which pod was clicked.
			SceneKit.Hook( grid, pod.name, nav.carsScreen, "CarPodClick", "this" );
		}
		// Several Parts entries for CollectionCtrl use "^selectedCar" paths, so this pod's name
		// must stay "selectedCar". Passing false to small marks it apart from the grid pods.
		CarPod( "selectedCar", nav.carsScreen, false );
		// the settings' language toggles, one a language; the mission badges; the ticks of the six challenges
		for ( int i = 0; i < eltero.Language.Languages.Length; i++ )
			SceneKit.Make( "Language" + i, SceneKit.Under( nav.settingsOverlay, "languageScreen/langGrid" ), typeof( SettingsLanguage ), typeof( UIToggle ), typeof( BoxCollider ) ).GetComponent<UIToggle>().group = 1;
		// The badges are numbered 1 to 5 through sequence, the same count as Parts' "x5" reward
		// badges and cars.
		for ( int i = 1; i <= 5; i++ ) SceneKit.Make( "MMBadge" + i, SceneKit.Under( nav.mmOverlay, "progressScreen" ), typeof( MMBadge ), typeof( UIToggle ) ).GetComponent<MMBadge>().sequence = i;
		// Each tick's toggleName equals its object name, from challengeCompletionTick1 to
		// challengeCompletionTick6.
		for ( int i = 1; i <= 6; i++ )
			SceneKit.Make( "challengeCompletionTick" + i, SceneKit.Under( nav.challengesScreen, "completionBarGrid" ), typeof( SpriteRenderer ), typeof( OBROZOToggleBehavior ) ).GetComponent<OBROZOToggleBehavior>().toggleName = "challengeCompletionTick" + i;

		// the leaderboard's selectors: a toggle a terrain, a toggle a track (the first of each on), calling LeaderboardCtrl as NGUI's hooks do
		LeaderboardCtrl board = nav.scoreOverlay.GetComponent<LeaderboardCtrl>();
		foreach ( TrackResourceManager.Environment env in Enum.GetValues( typeof( TrackResourceManager.Environment ) ) )
		{
			// The terrain toggles form group 3, and only City starts on. Groups 1 (languages), 2
			// (controls), 3 and 4 are all different, so one set's radio behaviour never turns off
			// a toggle in another set.
			UIToggle t = Toggle( "Leaderboard" + env, nav.scoreOverlay, "environments", 3, env == TrackResourceManager.Environment.City );
			var e = env;
			// The callback passes the toggle's value at the moment of the change, so the board
			// hears about a toggle going off as well as going on.
			t.onChange = () => board.SetEnvironment( e, t.value );
		}
		foreach ( TrackResourceManager.Difficulty dif in Enum.GetValues( typeof( TrackResourceManager.Difficulty ) ) )
			for ( int seq = 1; seq <= TrackResourceManager.track_ids( TrackResourceManager.Environment.City, dif ).Length; seq++ )
			{
				// The number of track toggles per difficulty comes from City's track list. Names
				// look like "Leaderboard" + difficulty + number, for example "LeaderboardEasy1",
				// and only that first one starts on.
				UIToggle t = Toggle( "Leaderboard" + dif + seq, nav.scoreOverlay, "tracks", 4, dif == TrackResourceManager.Difficulty.Easy && seq == 1 );
				// The copy is needed because a for loop's seq is one variable shared by every
				// iteration. Without it, every callback would read its final value, which is one
				// past the track count (4 for three tracks).
				var (d, n) = ( dif, seq );
				t.onChange = () => board.SetTrack( d, n, t.value );
			}

		nav.logoutOverlay.SetActive( false );	// the one overlay NavCtrl leaves as the scene has it
		// Fill runs on the camera first and then on the whole root. After this, fields that Parts
		// describes are set, and the code below depends on that.
		SceneKit.Fill( cam );
		SceneKit.Fill( root );

		// what the fields do not say: which button tells the tutorial of a click, the dropdowns' fixed items
		OBROZOButtonBehavior full = SceneKit.Find( "EnvPodCityFullButton" ).GetComponent<OBROZOButtonBehavior>();
		// Parts marks OBROZOButtonBehavior.tutorialCtrl with "-", so this one button's tutorial
		// link and action are set by hand here.
		full.tutorialCtrl = tutorial.GetComponent<TutorialCtrl>();
		full.tutorialAction = TutorialCtrl.Actions.EnvironmentClick;
		// These are the fixed filter items. The first one given, "all-cars" here and "name" for
		// sorting, becomes the menu's first selected item.
		Items( cars.carsFiltersDropdown, "all-cars", "my-cars" );
		Items( cars.sortFiltersDropdown, "name", "newest", "make", "color", "style" );
		nav.fastFourChallengeScreen.GetComponent<FastFourChallengeCtrl>().carRewardCtrl.Simple = true;
		// the selected car's buttons: hooks given the selected pod's car id
		CollectionCarPodSmallCtrl selected = cars.selectedCar.GetComponent<CollectionCarPodSmallCtrl>();
		// Each selected-car button is paired with a CollectionCtrl method that takes a car id.
		// GoScan takes none, so it is wrapped in a lambda that ignores the id.
		foreach ( var (button, act) in new (GameObject, Action<string>)[] { ( cars.selectedCarBuyButton, cars.BuyCar ), ( cars.selectedCarGarageButton, cars.GoGarage ), ( cars.selectedCarRaceButton, cars.GoRace ), ( cars.selectedCarScanButton, id => cars.GoScan() ) } )
		{
			var a = act;
			// The collider is what lets NGUI register a touch on the button.
			button.AddComponent<BoxCollider>();
			// selected.car_id is read at click time, not at build time, so each button acts on
			// whichever car the selected pod holds when it is pressed.
			button.AddComponent<UIButton>().onClick = () => a( selected.car_id );
		}
		cars.errorView.GetComponent<UILocalize>().key = "NOT_ENOUGH_COINS";
		// the garage's drag area: across the car, wider than the buttons at the middle (a finger on it swipes the cars)
		SceneKit.Find( "GarageCarDrag" ).GetComponent<BoxCollider2D>().size = new Vector2( 8, 3 );
		// the legal text's area, in NGUI's pixels: the height of the whole text that a finger scrolls through
		nav.legalOverlay.GetComponent<LegalInfoCtrl>().legalText.GetComponent<BoxCollider>().size = new Vector3( 600, 1500, 1 );
		// the Mission Madness button's pulse while a mission is new
		SceneKit.Find( "MainMMButton" ).AddComponent<TweenScale>();
		SceneKit.Find( "MainMMButton" ).AddComponent<MMButtonAlert>();
		// the QR help's animation: its clip ends in the event that closes the help
		AnimationClip qrClip = new AnimationClip();
		// The event time is in seconds from the clip's start, so animationEnded is called three
		// seconds after the clip plays.
		qrClip.AddEvent( new AnimationEvent { time = 3f, functionName = "animationEnded" } );
		// This chain depends on Fill: Parts gives qrCodeTutorialPrefab a QRIntroHelp, and gives
		// qrAnimGroup an Animation.
		nav.collectScreen.GetComponent<CollectCtrl>().qrCodeTutorialPrefab.GetComponent<QRIntroHelp>().qrAnimGroup.animation.clip = qrClip;
		foreach ( string line in Inner )
		{
			string[] col = line.Split( '|' );
			// Passing true includes inactive objects, so controllers inside hidden overlays get
			// their buttons too. A controller that appears more than once is handled each time.
			// For example, each of GarageUpgradeCtrl's four UpgradeStatLineCtrl lines gets its own
			// UpgradeStatLineButton.
			foreach ( Component ctrl in root.GetComponentsInChildren( typeof( NavCtrl ).Assembly.GetType( col[0].Trim() ), true ) )
				foreach ( string path in Words( col[1] ) ) Button( ctrl.gameObject, path );
		}
		// the buttons that show an on/off look (OBROZOToggle): the buy screen's series, the upgrade lines'
		foreach ( OBROZOButtonBehavior b in root.GetComponentsInChildren<OBROZOButtonBehavior>( true ) )
			if ( b.name.EndsWith( "SelectorButton" ) || b.name == "UpgradeStatLineButton" )
				b.gameObject.AddComponent<OBROZOToggleBehavior>().toggleName = b.name == "UpgradeStatLineButton" ? "UpgradeButtonToggle" : b.name.Replace( "Button", "Toggle" );
		// This covers every dropdown Fill made under the root, including the two car filters that
		// Items filled above.
		foreach ( DropDownMenu menu in root.GetComponentsInChildren<DropDownMenu>( true ) )
		{
			DropDownMenu m = menu;
			// The header toggle's change opens or closes the menu. Its new name, the menu's name
			// plus "Toggle", keeps the headers apart from one another.
			m.headerToggle.onChange = m.Toggled;
			m.headerToggle.name = m.name + "Toggle";
			// An empty path and a null target are passed, with "this" as the argument, so the item
			// prefab's click reaches Selected.
			SceneKit.Hook( m.MenuItemPrefab, "", null, "Selected", "this" );
		}
		SettingsCtrl settings = nav.settingsOverlay.GetComponent<SettingsCtrl>();
		UIToggle audio = settings.audioButton.GetComponent<UIToggle>();
		// The audio toggle's current value is passed at each change.
		audio.onChange = () => settings.ToggleAudio( audio.value );
		foreach ( GameObject button in new[] { settings.controlsWheelLeftButton, settings.controlsWheelRightButton, settings.controlsArrowsButton } )
		{
			GameObject b = button;
			// Group 2 makes the three control schemes one radio set in NGUI, so turning one on
			// turns the others off.
			b.GetComponent<UIToggle>().group = 2;
			b.GetComponent<UIToggle>().onChange = () => settings.ChangeControls( b );
		}
		foreach ( SettingsLanguage language in nav.settingsOverlay.GetComponentsInChildren<SettingsLanguage>( true ) )
		{
			SettingsLanguage l = language;
			// The toggle's value is read when it changes, so each language hears both its
			// selection and its deselection.
			l.GetComponent<UIToggle>().onChange = () => l.OnToggleLanguage( l.GetComponent<UIToggle>().value );
		}
	}

	// an OBROZO button at path ("a/b/Name") under owner
	static void Button( GameObject owner, string path )
	{
		// For "buyOverlay/buyMainOverlay/TrackBuyConfirmButton", cut is the last '/', so the
		// button "TrackBuyConfirmButton" goes under "buyOverlay/buyMainOverlay". For
		// "MainPlayButton", cut is -1, Substring(0) is the whole name, and the parent is owner
		// itself.
		int cut = path.LastIndexOf( '/' );
		SceneKit.Button( path.Substring( cut + 1 ), cut < 0 ? owner : SceneKit.Under( owner, path.Substring( 0, cut ) ) );
	}

	/// <summary>
	/// RemoveEmptyEntries turns a blank table column such as " " into no words, so screens without
	/// buttons or hooks are skipped.
	/// </summary>
	static string[] Words( string s ) { return s.Split( new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries ); }

	// a text (TextMesh + OBROZOText) under parent
	static GameObject Text( string name, GameObject parent )
	{
		GameObject go = SceneKit.Make( name, parent, typeof( TextMesh ), typeof( OBROZOText ) );
		// Each text gets SceneKit's default font when it is made.
		go.GetComponent<TextMesh>().font = SceneKit.DefaultFont;
		return go;
	}

	// a toggle of a radio group at path under owner
	static UIToggle Toggle( string name, GameObject owner, string path, int group, bool on )
	{
		UIToggle t = SceneKit.Make( name, SceneKit.Under( owner, path ), typeof( UIToggle ), typeof( BoxCollider ) ).GetComponent<UIToggle>();
		t.group = group;
		// The starting state is set before the caller assigns onChange, so building the toggles
		// does not call the leaderboard.
		t.value = on;
		return t;
	}

	// a car pod: the car's image (an NGUI texture), its name and the owned/locked icons
	static GameObject CarPod( string name, GameObject parent, bool small )
	{
		// The pod carries the car image preview and an NGUI button with a collider, so it can be
		// both drawn and clicked.
		GameObject pod = SceneKit.Make( name, parent, typeof( CollectionCarPodSmallCtrl ), typeof( CarImagePreview ), typeof( UIButton ), typeof( BoxCollider ) );
		CollectionCarPodSmallCtrl ctrl = pod.GetComponent<CollectionCarPodSmallCtrl>();
		ctrl.isSmall = small;
		ctrl.carSprite = SceneKit.Make( "carSprite", pod, typeof( UITexture ) );
		// The preview draws into the carSprite child, the same object the pod controller holds.
		pod.GetComponent<CarImagePreview>().imageNode = ctrl.carSprite;
		return pod;
	}

	// a dropdown's own items, the first one selected
	static void Items( DropDownMenu menu, params string[] ids )
	{
		foreach ( string id in ids )
		{
			// Each item is hooked under the menu's items object, named by its id. A click calls
			// the menu's Selected with "this", meaning the item.
			GameObject item = SceneKit.Hook( menu.items.gameObject, id, menu.gameObject, "Selected", "this" );
			item.AddComponent<DropDownMenuItem>();
			DropDownMenuItem d = item.GetComponent<DropDownMenuItem>();
			d.id = id;
			d.label = SceneKit.Make( "label", item, typeof( UILabel ), typeof( UILocalize ) ).GetComponent<UILabel>();
			d.label.text = id;
			// Empty arrays are set instead of null, so these items have nothing listed to turn
			// off.
			d.PerformanceDisableObjects = new GameObject[0];
			d.PerformanceDisableColliders = new Collider[0];
			// Only the first id given becomes the menu's first selected item, and only if none was
			// set before.
			if ( menu.firstSelectedItem == null ) menu.firstSelectedItem = d;
		}
	}
}
