/*
 * Navigates the menu scene. Screen objects are kept in a name-keyed dictionary and shown one at a
 * time, and the screens left behind are pushed on a stack so the left nav button and the Escape
 * key can return to them. A switch is either immediate through ScreenTransitionFinish, or
 * animated, where ScreenTransitionStart sends AnimateOut and schedules the finish after the
 * outgoing screen's longest animation; newScreen carries the target between the two. Overlays are
 * separate objects switched on by name and never enter the history. Screen changes and overlays
 * also report to the tutorial controller, and login-gated screens go through the parental overlay
 * first.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using eltero;

public class NavCtrl : OBROZOController
{
    // NOTE: Chartboost interstitial HACK!
    // This must be set to true before the scene loads in order to show the interstitial.
    public static bool showChartBoostOnAwake = false;

    //===== Inspector Properties =====
    public GameObject mainScreen;
    public GameObject environmentScreen;
    public GameObject tracksScreen;
    public GameObject garageScreen;
    public GameObject collectScreen;
    public GameObject carsScreen;
    public GameObject challengesHubScreen;
    public GameObject challengesScreen;
    public GameObject fastFourChallengeScreen;
    public GameObject topNav;
    /// <summary>
    /// Extra cameras whose orthographic size is set to the main camera's size in Awake.
    /// </summary>
    public new Camera[] otherCams = new Camera[1];
    /// <summary>
    /// Deactivated at the start of Awake, before the screens and overlays are set up.
    /// </summary>
    public GameObject[] inactiveOnStart = new GameObject[1];

    public GameObject accountOverlay;
    public GameObject logoutOverlay;
    public GameObject settingsOverlay;
    public GameObject mmOverlay;
    public GameObject newMRSRegistrationOverlay;
    public GameObject parentalOverlay;
    public GameObject legalOverlay;
    public GameObject statsOverlay;
    public GameObject scoreOverlay;
    public GameObject trackUnlockOverlay;
    public GameObject s16NotificationOverlay;

    public OBROZOText leftNavText;
    public GameObject rightNav;
    public GameObject titleText;
    public GameObject logo;
    public GameObject topNavBg;
    public Sprite topNavFull;
    public Sprite topNavSides;
    public GameObject tutorialCtrl;
    /// <summary>
    /// Each root and its children receive OnLocalize when updateTranslations runs.
    /// </summary>
    public GameObject[] rootObjects = new GameObject[3];
    /// <summary>
    /// Set before the scene loads to open a screen other than main. Awake reads it once and clears
    /// it, so it applies to a single load.
    /// </summary>
    public static string startScreen = string.Empty;

    public Font fallbackFont;

    //===== Members =====
    private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();
    /// <summary>
    /// Screens to return to, newest on top. back pops from it, and its count decides whether the
    /// left nav reads BACK or SETTINGS.
    /// </summary>
    private System.Collections.Generic.Stack<string> history = new System.Collections.Generic.Stack<string>();
    private string currentScreen;
    /// <summary>
    /// Target of a switch in progress; it must be set before ScreenTransitionFinish runs, whether
    /// that is called directly or through Invoke.
    /// </summary>
    private string newScreen;
    /// <summary>
    /// Nesting count: each DisableHardwareBackButton call adds one and each re-enable removes one.
    /// The Escape key only navigates while the count is zero.
    /// </summary>
    private int hardwareBackButtonDisableCountHack = 0;
    
    //===== Static Member Functions =====
    public static NavCtrl Get()
    {
        // Searches for the object tagged NavCtrl on every call instead of caching it, so callers
        // get the instance in the currently loaded scene.
        return GameObject.FindWithTag("NavCtrl").GetComponent<NavCtrl>();
    }
    
    public void updateTranslations()
    {
        foreach (var root in rootObjects)
        {
            root.BroadcastMessage("OnLocalize", SendMessageOptions.DontRequireReceiver);
        }
    }

    //===== MonoBehavior Functions =====
    void Start() {
    }

    void Awake() {
        
        // Get the main game camera
        Camera c = OBROZOTween.MainCamera();

        // Determine screen aspect ratio (width / height)
        float aspect_ratio = (float)Screen.width / (float)Screen.height;
        float cam_size = c.orthographicSize;

        // For screens with an aspect < 1.5 set the camera size accordingly
        const float cam_aspect = 1.5f;
        // A 4:3 screen (1024 / 768 = 1.33) is below 1.5, so its size becomes 3.84. A 16:9 screen
        // (1.78) keeps the camera's existing size.
        if (aspect_ratio < cam_aspect)
        {
            cam_size = 3.84f;
        }

        // Update all passed in camera orthographic sizes
        if (cam_size != c.orthographicSize)
        {
            c.orthographicSize = cam_size;
        }

        // Set even when the size is unchanged, so every listed camera ends up matching the main
        // camera.
        foreach (Camera oc in otherCams)
        {
            oc.orthographicSize = cam_size;
        }

        // Disable all objects that need to be disabled before the navctrl MonoBehaviors Startup()
        foreach (GameObject go in inactiveOnStart)
        {
            go.SetActive(false);
        }

        currentScreen = "main";

        // Add screens to dictionary by name and disable them
        screens.Add("main", mainScreen);
        screens.Add("environment", environmentScreen);
        screens.Add("tracks", tracksScreen);
        screens.Add("garage", garageScreen);
        screens.Add("collect", collectScreen);
        screens.Add("cars", carsScreen);
        screens.Add("challenges_hub", challengesHubScreen);
        screens.Add("challenges", challengesScreen);
        screens.Add("fast_four_challenge", fastFourChallengeScreen);

        // All screens start hidden so that only the one chosen below is active.
        foreach (KeyValuePair<string, GameObject> screen in screens)
        {
            screen.Value.SetActive(false);
        }

        topNav.SetActive(false);
        topNav.transform.localScale = Vector3.one;  // bug, for some reason the topnav is inheriting the screen scale

        accountOverlay.SetActive(false);
        settingsOverlay.SetActive(false);
        mmOverlay.SetActive(false);
        newMRSRegistrationOverlay.SetActive(false);
        parentalOverlay.SetActive(false);
        legalOverlay.SetActive(false);
        statsOverlay.SetActive(false);
        scoreOverlay.SetActive(false);
        trackUnlockOverlay.SetActive(false);
        s16NotificationOverlay.SetActive(false);

        logo.SetActive(false);
        titleText.SetActive(false);

        HideTutorialText();
        // The history is still empty here, so the left nav starts as SETTINGS.
        updateBackButton();

        currentScreen = "main";
        topNav.SetActive(true);
        logo.SetActive(true);

        // Main is shown directly, without a transition, and animated in together with the top nav.
        screens["main"].SetActive(true);

        updateTitle();


        screens[currentScreen].BroadcastMessage("AnimateIn", SendMessageOptions.DontRequireReceiver);
        topNav.BroadcastMessage("AnimateIn", SendMessageOptions.DontRequireReceiver);

        EnsureCarsAvailable();

        OBROZOText.SetDefaultFallbackFont(fallbackFont);
        SyncCars();
        tutorialCtrl.SetActive(true);

        // A requested start screen is ignored while the tutorial is at its GotoScan step; in that
        // case the tutorial gets the main-screen event instead.
        if (startScreen != string.Empty && TutorialCtrl.currentStep != TutorialCtrl.Steps.GotoScan)
        {
            if (startScreen == "challenges")
            {
                // The history is built as main and then garage, so back from the target screen
                // goes to the garage and then to main.
                history.Push(currentScreen);
                history.Push("garage");

                newScreen = "challenges";
                // Switches immediately without calling go, so the two pushes above are the only
                // history entries made.
                ScreenTransitionFinish();
                OBROZOButtonBehavior.ClearPermittedButtons();
            }
            else if (startScreen == "fast_four_challenge")
            {
                history.Push(currentScreen);
                history.Push("garage");

                newScreen = "fast_four_challenge";
                ScreenTransitionFinish();
                OBROZOButtonBehavior.ClearPermittedButtons();
            }
            else
            {
                // Any other start value opens the garage without animation; go pushes main onto
                // the history itself.
                go("garage", true);
            }
        }
        else
        {
            TutorialNavEvent(currentScreen);
        }

        startScreen = string.Empty;

        // The flag is cleared before the coroutine starts, so a later load of the scene shows the
        // interstitial only if the flag is set again.
        if (showChartBoostOnAwake)
        {
            showChartBoostOnAwake = false;
            StartCoroutine(ShowChartBoost());
        }
    }

    void OnEnable()
    {
        // Whenever stored user data still holds an old username, it is recorded for merging and
        // the registration overlay is opened, on every enable.
        if(JanrainLegacy.Instance.UserDataHasOldUsername)
        {
            JanrainLegacy.Instance.OldUserToMerge = JanrainLegacy.Instance.UserDataOldUsername;
            overlay("newmrsregistration");
        }
    }

    IEnumerator ShowChartBoost()
    {
        Debug.Log("showing interstitial...");

        // Waits until the gated interstitial has finished before caching the next one.
        yield return StartCoroutine(InterstitialWithParentalGate.Show());

        ChartBoost.cacheInterstitial();
    }

    public void TutorialActionEvent(TutorialCtrl.Actions action)
    {
        tutorialCtrl.GetComponent<TutorialCtrl>().ActionEvent(action);
    }

    void TutorialNavEvent(string screenName, string overlayName = "")
    {
        tutorialCtrl.GetComponent<TutorialCtrl>().NavEvent(screenName, overlayName);
    }

    /// <summary>
    /// Keeps the saved car id if it appears in the available list, otherwise takes the first
    /// available car, and selects the result in the garage in both cases.
    /// </summary>
    public void EnsureCarsAvailable()
    {
        string carId = GarageController.LoadCurrentCarId();
        var availableCars = Progress.cars_available();

        if (!availableCars.Contains(carId))
        {
            carId = availableCars[0];
        }

        GarageController.trackSelectCar(carId);
    }

    public bool IsLoggedIn()
    {
        return CalvirelRegistrationSystem.UserHasLoggedIn;
    }

    public void Logout()
    {
        // The local cleanup runs in the callback, after the remote logout responds.
        GoopDriver.logout(() =>
        {
            CalvirelRegistrationSystem.Logout();
            Challenges.Instance.Clear();
            JanrainLegacy.Instance.ClearOldUserToMerge();

            tutorialCtrl.GetComponent<TutorialCtrl>().ResetTutorial(false);
            rightNav.GetComponent<TextMesh>().text = string.Empty;
            // go pushes the previous screen onto the history, so the history is emptied right
            // after it with nothing pushed, leaving main with no back target.
            go("main", false);
            ResetHistory(false);
            EnsureCarsAvailable();
        });
    }

    public void DisableHardwareBackButton()
    {
        hardwareBackButtonDisableCountHack++;
    }

    public void ReenableHardwareBackButton()
    {
        // The count never drops below zero; an extra re-enable call is logged as an error and
        // ignored.
        if (hardwareBackButtonDisableCountHack > 0)
        {
            hardwareBackButtonDisableCountHack--;
        }
        else
        {
            Debug.LogError("DisableHardwareBackButton mismatch!");
        }
    }

    /// <summary>
    /// Each frame the right nav shows the user name when logged in, the LOGIN token when login is
    /// allowed, and nothing otherwise. The frame then checks the back key.
    /// </summary>
    void Update()
    {
        if (IsLoggedIn())
        {
            rightNav.GetComponent<OBROZOText>().localizationToken = string.Empty;
            rightNav.GetComponent<TextMesh>().text = CalvirelRegistrationSystem.UserName;
        }
        else if (AccountCtrl.AllowLogin)
        {
            rightNav.GetComponent<OBROZOText>().localizationToken = "LOGIN";
        }
        else
        {
            rightNav.GetComponent<OBROZOText>().localizationToken = string.Empty;
            rightNav.GetComponent<TextMesh>().text = string.Empty;
        }

        checkHardwareBackPress();
    }

    public void SetTutorialText(string token)
    {
    }

    public void ShowTutorialText()
    {
    }

    public void HideTutorialText()
    {
    }

    /// <summary>
    /// Unknown screen names are ignored. The current screen is pushed before it is left, so back
    /// returns to it. Permitted buttons are cleared after either kind of switch starts.
    /// </summary>
    public void go(string toScreen, bool noTransition=false)
    {
        if(screens.ContainsKey(toScreen))
        {
            history.Push(currentScreen);
            if (noTransition)
            {
                newScreen = toScreen;
                ScreenTransitionFinish();
            }
            else
            {
                ScreenTransitionStart(toScreen);
            }
            OBROZOButtonBehavior.ClearPermittedButtons();
        }
    }

    /// <summary>
    /// Logged-in users go straight to the screen; everyone else is sent through the parental gate
    /// and login, with this screen passed along as the destination.
    /// </summary>
    public void goToChallengesHub()
    {
        if(IsLoggedIn())
        {
            go("challenges_hub", false);
        }
        else
        {
            ShowParentalGateAndLogin("challenges_hub");
        }
    }

    public void goToChallenges()
    {
        if (IsLoggedIn())
        {
            go("challenges", false);
        }
        else
        {
            ShowParentalGateAndLogin("challenges");
        }
    }

    public void goToFastFourChallenge()
    {
        if (IsLoggedIn())
        {
            go("fast_four_challenge", false);
        }
        else
        {
            ShowParentalGateAndLogin("fast_four_challenge");
        }
    }

    /// <summary>
    /// Empties the history. With the default argument, any screen other than main keeps main as its
    /// single back target; passing false leaves no back target at all.
    /// </summary>
    public void ResetHistory(bool pushMainIfNotInMainScreen = true)
    {
        history.Clear();

        if (pushMainIfNotInMainScreen && currentScreen != "main")
        {
            history.Push("main");
        }
    }

    /// <summary>
    /// Turning the screen off and on again reruns its disable and enable handlers without changing
    /// the current screen or the history.
    /// </summary>
    public void reload(string toScreen)
    {
        if(screens.ContainsKey(toScreen))
        {
            screens[toScreen].SetActive(false);
            screens[toScreen].SetActive(true);
        }
    }

    /// <summary>
    /// Overlays are switched on without touching the current screen or the history. An unknown name
    /// activates nothing but still reaches the tutorial as a nav event.
    /// </summary>
    public void overlay(string overName)
    {
        if(overName == "account")
        {
            accountOverlay.SetActive(true);
        }
        else if(overName == "logout")
        {
            logoutOverlay.SetActive(true);
        }
        else if(overName == "settings")
        {
            settingsOverlay.SetActive(true);
            TealiumManager.Tag("UX: SWDN Setting", "Games");
        }
        else if (overName == "missionmadness")
        {
            TealiumManager.Tag("UX: SWDN Missions", "Games");
            mmOverlay.SetActive(true);
        }
        else if(overName == "newmrsregistration")
        {
            newMRSRegistrationOverlay.SetActive(true);
        }
        else if (overName == "parental")
        {
            parentalOverlay.SetActive(true);
        }
        else if (overName == "legal")
        {
            legalOverlay.SetActive(true);
        }
        else if(overName == "stats")
        {
            statsOverlay.SetActive(true);
        }
        else if (overName == "score")
        {
            scoreOverlay.SetActive(true);
        }
        else if (overName =="trackUnlock")
        {
            trackUnlockOverlay.SetActive(true);

        }
        else if (overName == "s16notification")
        {
            s16NotificationOverlay.SetActive(true);
        }

        TutorialNavEvent(currentScreen, overName);
    }

	/// <summary>
	/// Opens settings and hands it the callback, so the controls page comes up before the track is
	/// played.
	/// </summary>
	public void showCarControlSelectBeforeTrackPlay(SettingsCtrl.OnTrackPlayDelegate onTrackPlay)
	{
		this.settingsOverlay.SetActive(true);
		SettingsCtrl sc = this.settingsOverlay.GetComponent<SettingsCtrl>();
		sc.GoControlsBeforeTrackPlay(onTrackPlay);
	}

    /// <summary>
    /// Pops the previous screen and animates to it. Unlike go it pushes nothing, so repeated calls
    /// walk down the stack until it is empty.
    /// </summary>
    public void back()
    {
        if(history.Count > 0)
        {
            string toScreen = history.Pop();
            ScreenTransitionStart(toScreen);
        }
    }

    public bool isParentalGateActive()
    {
        return parentalOverlay.activeSelf;
    }

    /// <summary>
    /// Runs the sync as a coroutine owned by this object, so it stops if this object is disabled or
    /// destroyed.
    /// </summary>
    public void SyncCars(bool force=false, CalvirelCollector.SyncDoneDelegate sync_done_delegate=null)
    {
        StartCoroutine(CalvirelCollector.SyncCars(this, force, sync_done_delegate));
    }

    void ScreenTransitionFinish()
    {
        // The old screen is hidden before currentScreen is replaced, so the object turned off is
        // the one being left.
        screens[currentScreen].SetActive(false);
        HideTutorialText();
        screens[newScreen].SetActive(true);

        currentScreen = newScreen;
        topNav.SetActive(true);
        updateTitle();
        screens[newScreen].BroadcastMessage("AnimateIn", SendMessageOptions.DontRequireReceiver);
        topNav.BroadcastMessage("AnimateIn", SendMessageOptions.DontRequireReceiver);

        // Runs after the history has been pushed or popped, so the label matches the new stack.
        updateBackButton();

        switch(currentScreen)
        {
            case "garage":
                TealiumManager.Tag("UX: SWDN Garage", "Games");
                break;
            case "collect":
                TealiumManager.Tag("UX: SWDN Code", "Games");
                break;
        }

        TutorialNavEvent(currentScreen);
    }

    /// <summary>
    /// Delays the finish by the outgoing screen's longest animation time. For example, 0.4 seconds
    /// of animation means the new screen appears 0.4 seconds later. newScreen is overwritten if
    /// another switch starts in the meantime.
    /// </summary>
    void ScreenTransitionStart(string toScreen)
    {
        float maxAnimTime = OBROZOAlignmentBehavior.MaxAnimationTime(screens[currentScreen]);

        newScreen = toScreen;

        // Unlike AnimateIn, which is broadcast to all children, AnimateOut is sent only to the
        // screen and top nav objects themselves.
        screens[currentScreen].SendMessage("AnimateOut", SendMessageOptions.DontRequireReceiver);
        topNav.SendMessage("AnimateOut", SendMessageOptions.DontRequireReceiver);

        Invoke("ScreenTransitionFinish", maxAnimTime);
    }

    void ButtonClick(string buttonName)
    {
        switch(buttonName)
        {
            case "TopNavRightButton":
                if(AccountCtrl.AllowLogin)
                {
                    if(IsLoggedIn())
                    {
                        overlay("logout");
                    }
                    else
                    {
                        ShowParentalGateAndLogin();
                    }
                }
            break;

            case "TopNavLeftButton":
                // Means back while any history exists and opens settings otherwise, matching the
                // label set by updateBackButton.
                if(history.Count > 0)
                {
                    back();
                }
                else
                {
                    overlay("settings");
                }
            break;
        }
    }

    /// <summary>
    /// When login is allowed, the gate gets the login endpoint. Passing it opens the account
    /// overlay, while closing it without passing goes to next_screen. When login is not allowed,
    /// the gate is skipped and next_screen, if given, is opened with animation.
    /// </summary>
    public void ShowParentalGateAndLogin(string next_screen=null)
    {
        if (AccountCtrl.AllowLogin)
        {
            ParentalGateCtrl.endpoint = "login";
            ParentalGateCtrl.onClose = next_screen;
            AccountCtrl.nextScreen = next_screen;
            overlay("parental");
        }
        else
        {
            if (next_screen != null)
            {
                go(next_screen);
            }
        }
    }

    void checkHardwareBackPress()
    {
        // GetKeyUp is true only on the release frame, so one press moves back one screen. At the
        // bottom of the history nothing happens.
        if ((hardwareBackButtonDisableCountHack == 0) && Input.GetKeyUp(KeyCode.Escape) && history.Count > 0)
        {
            back();
        }
    }

    void updateBackButton()
    {
        if(history.Count > 0)
        {
            leftNavText.localizationToken = "BACK";
        }
        else
        {
            leftNavText.localizationToken = "SETTINGS";
        }
    }

    void updateTitle()
    {
        // Starts from the upper-case screen name and replaces it with a localized title for each
        // screen listed below.
        string title = currentScreen.ToUpper();

        if(currentScreen == "main")
        {
            logo.SetActive(true);
            // Main uses the side-only bar sprite with the logo; every other screen uses the full
            // bar with a title.
            topNavBg.GetComponent<SpriteRenderer>().sprite = topNavSides;
            titleText.SetActive(false);
        }
        else
        {
            logo.SetActive(false);
            topNavBg.GetComponent<SpriteRenderer>().sprite = topNavFull;
            titleText.SetActive(true);

            switch (currentScreen)
            {
                case "garage":
                    title = Language.Get("TITLE_SELECT_CAR");
                    break;
                case "environment":
                    title = Language.Get("TITLE_SELECT_TERRAIN");
                    break;
                case "cars":
                    title = Language.Get("TITLE_CARS");
                    break;
                case "challenges":
                    title = Language.Get("TITLE_CHALLENGES");
                    break;
                case "tracks":
                    title = Language.Get("TITLE_SELECT_TRACK");
                    break;
                case "collect":
                    title = Language.Get("COLLECT");
                    break;
                case "challenges_hub":
                    title = Language.Get("TITLE_CHALLENGES");
                    break;
                case "fast_four_challenge":
                    title = Language.Get("TITLE_CHALLENGES");
                    break;
            }

            titleText.GetComponent<TextMesh>().text = title;
        }
    }

    public string CurrentScreen()
    {
        return currentScreen;
    }
}
