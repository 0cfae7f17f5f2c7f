/*
 * Runs the settings panel. Four sub-screens are held in a name-keyed dictionary, and Go shows one
 * of them and refreshes the language or control toggles it needs. Choices are stored in UserData
 * under GameControls, Muted and CurrentCarId. hasSetGameControls treats a missing or empty
 * GameControls value as not yet chosen, and ResetProgress relies on this by writing an empty
 * string. The controls screen is reached two ways: GoControls shows a close button, while
 * GoControlsBeforeTrackPlay stores a callback that the play button later runs through TrackPlay.
 * While the panel is enabled a collider overlay stays active, and Escape closes the panel.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class SettingsCtrl : MonoBehaviour
{
	public GameObject mainScreen;
	public GameObject controlsScreen;
	public GameObject languageScreen;
	public GameObject resetScreen;
	public GameObject colliderOverlay;

	// Main
	public GameObject audioButton;
	public GameObject audioOnIcon;
	
	// Controls
	public GameObject controlsWheelLeftButton;
	public GameObject controlsWheelRightButton;
	public GameObject controlsArrowsButton;

	// Controls
	public GameObject closeButton;
	public GameObject playButton;

	// Language
	public UIGrid langGrid;

	public TutorialCtrl tutorialCtrl;
	
	private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();
	private Dictionary<string, GameObject> controls = new Dictionary<string, GameObject>();
	private string currentScreenName;

	/// <summary>
	/// True only when a non-empty control scheme is stored; when it is false, Go shows Arrows as
	/// selected but does not write that choice back.
	/// </summary>
	public static bool hasSetGameControls
	{
		get { return eltero.UserData.HasKey("GameControls") && eltero.UserData.GetString("GameControls") != string.Empty; }
	}

	public void ResetProgress()
	{
		// Reset states
		Progress.reset(false);

		// Reset control data
		eltero.UserData.SetString("GameControls", string.Empty);
		
		// Reset mute
		eltero.UserData.SetBoolean("Muted", false);

		// Reset current car
		eltero.UserData.SetString("CurrentCarId", string.Empty);
		// Runs after the stored car id has been cleared, so NavCtrl sees the reset state.
		NavCtrl.Get().EnsureCarsAvailable();
	}

	public void ResetProgressButton()
	{
		ResetProgress();

		// Clear tutorial
		tutorialCtrl.ResetTutorial(true);
		
		// Close and reload
		Go("main");
		// The panel is hidden before main is reloaded, so OnDisable turns the collider overlay off
		// first.
		gameObject.SetActive(false);
		NavCtrl.Get().reload("main");

		TealiumManager.Tag("UX: SWDN Setting Reset", "Games");
	}

	public void ToggleAudio(bool muted)
	{
		eltero.UserData.SetBoolean("Muted", muted);
		// The icon means sound is on, so it is shown as the inverse of the muted flag.
		audioOnIcon.SetActive(!muted);
		TealiumManager.Tag("UX: SWDN Setting Sound " + (muted ? "Off" : "On"), "Games");
	}

	public void ChangeLanguage(LanguageCode lang, bool value)
	{
		// Only a toggle turning on switches the language; a toggle turning off is ignored.
		if (value)
		{
			SelectLanguage(lang);
		}
	}

	public void ChangeControls(GameObject button)
	{
		UIToggle toggle = button.GetComponent<UIToggle>();
		// Same rule as ChangeLanguage: a toggle turning off stores nothing.
		if (!toggle.value) return;

		foreach (KeyValuePair<string, GameObject> control in controls)
		{
			// The scheme name is found by matching the clicked object, so a button not registered
			// in Awake changes nothing.
			if (control.Value == button)
			{
				SelectControl(control.Key);
			}
		}
	}
	
	public void Close()
	{
		gameObject.SetActive(false);
	}
	
	// For starting track from controls screen
	public delegate void OnTrackPlayDelegate();
	private OnTrackPlayDelegate onTrackPlay;

	public void TrackPlay()
	{
		Close();
		// Needs a callback stored earlier by GoControlsBeforeTrackPlay; the controls screen
		// reached through GoControls hides the play button instead.
		onTrackPlay();
	}

	public void GoControls()
	{
		closeButton.SetActive(true);
		playButton.SetActive(false);
		Go("controls");
	}

	public void GoControlsBeforeTrackPlay(OnTrackPlayDelegate onTrackPlayDelegate)
	{
		onTrackPlay = onTrackPlayDelegate;
		closeButton.SetActive(false);
		playButton.SetActive(true);
		Go("controls");
	}
	
	public void GoLanguage()
	{
		Application.ExternalCall("LogTest", "one", 2, 3f);
		Go("language");
	}

	public void GoReset()
	{
		Go("reset");
	}

	// Use this for initialization
	void Awake ()
	{
		screens.Add("main", mainScreen);
		screens.Add("controls", controlsScreen);
		screens.Add("language", languageScreen);
		screens.Add("reset", resetScreen);

		controls.Add("WheelLeft", controlsWheelLeftButton);
		controls.Add("WheelRight", controlsWheelRightButton);
		controls.Add("Arrows", controlsArrowsButton);
	}
	
	void OnEnable()
	{
		colliderOverlay.SetActive(true);
		// The audio toggle is on when the game is muted, matching UpdateAudioButton.
		UpdateAudioButton(eltero.UserData.GetBoolean("Muted"));
		Go ("main");
	}

	void OnDisable()
	{
		colliderOverlay.SetActive(false);
	}

	// Update is called once per frame
	void Update ()
	{
		if (Input.GetKeyUp(KeyCode.Escape))
		{
			Close();
		}
	}

	void UpdateLanguageSelection()
	{
		foreach (Transform child in langGrid.GetChildList())
		{
			if (child.gameObject.GetComponent<SettingsLanguage>().lang == Language.CurrentLanguage())
			{
				child.gameObject.GetComponent<UIToggle>().value = true;
			}
		}
	}
	
	void Go (string screenName)
	{
		foreach (KeyValuePair<string, GameObject> screen in screens)
		{
			screen.Value.SetActive(screen.Key == screenName);
		}

		currentScreenName = screenName;

		// Screens other than language and controls need no refresh.
		if (currentScreenName == "language")
		{
			UpdateLanguageSelection();
		}
		else if (currentScreenName == "controls")
		{
			// Example: a stored value of WheelLeft turns only that toggle on; with nothing stored,
			// the Arrows toggle is shown selected.
			string gameControls = hasSetGameControls ? eltero.UserData.GetString("GameControls") : "Arrows";

			foreach (KeyValuePair<string, GameObject> control in controls)
			{
				control.Value.GetComponent<UIToggle>().value = (gameControls == control.Key);
			}
		}
	}

	void SelectLanguage(LanguageCode lang)
	{
		Language.SwitchLanguage(lang);
		TealiumManager.Tag("UX: SWDN Setting Language " + lang.ToString(), "Games");

		// Refreshes the displayed text after the language has been switched.
		NavCtrl.Get().updateTranslations();
	}

	void SelectControl(string control)
	{
		eltero.UserData.SetString("GameControls", control);
		TealiumManager.Tag("UX: SWDN Setting Control " + control, "Games");
	}

	void UpdateControlsButtons(string control)
	{
		foreach (KeyValuePair<string, GameObject> obj in controls)
		{
			OBROZOButtonBehavior behavior = obj.Value.GetComponent<OBROZOButtonBehavior>();
			behavior.Selected(control == obj.Key);
		}
	}

	void UpdateAudioButton(bool muted)
	{
		audioButton.GetComponent<UIToggle>().value = muted;
	}
}
