/*
 * Controls the main menu screen. On each enable it resets the pod layout and buttons, picks
 * region-specific buttons, shows the challenges and mission buttons only when they apply, and may
 * pop up a message of the day. Clicks on the main navigation buttons pass a one-shot guard that is
 * re-armed on each enable, so repeated taps cannot start a second navigation. The overlay buttons
 * skip this guard.
 */
using System;
using eltero;
using UnityEngine;

public class MainScreenCtrl : OBROZOController {
	public GameObject pods;
	public GameObject raceButton;
	public GameObject garageButton;
	public GameObject collectButton;
	public GameObject challengesHubButton;
	public GameObject missionMadnessButton;
	public GameObject mainNGUI;

	public GameObject motd;
	public GameObject motdContent;
	
	public GameObject ScoreButton;
	public GameObject StatsButton;
	public GameObject StatsButtonChina;
	
	/// <summary>
	/// Set by the first guarded click and cleared only in OnEnable, so one navigation click is
	/// allowed per visit.
	/// </summary>
	bool hasPushedButton;

	public void MotdClose() {
		motd.SetActive(false);
	}

	public void ShowPrivacyOverlay() {
		NavCtrl.Get().overlay("legal");
	}

	public void ShowStatsOverlay() {
		NavCtrl.Get().overlay("stats");
		TealiumManager.Tag("UX: SWDN Stats", "Games");
    }

	public void ShowScoreOverlay() {
		NavCtrl.Get().overlay("score");
		TealiumManager.Tag("UX: SWDN Score", "Games");
    }

	public void GoToChallenges() {

		if(DoubleClickCheck()) {
			NavCtrl.Get().goToChallenges();
		}
	
	}

	public void GoToChallengesHub()
	{
		if (DoubleClickCheck())
		{
			NavCtrl.Get().goToChallengesHub();
		}
	}

	void OnEnable ()
	{
		// The China build shows a separate stats button and hides the score and standard stats
		// buttons.
		ScoreButton.SetActive(!HWConfig.china);
		StatsButton.SetActive(!HWConfig.china);
		StatsButtonChina.SetActive(HWConfig.china);

		var layout = pods.GetComponent<OBROZOLayout> ();
		layout.Collapse(false,true);
		layout.HorizontalStack (false, false);
		// Only x is reset to 0; the pods keep their current y and z.
		layout.Move(new Vector3(0, pods.transform.position.y, pods.transform.position.z));
		mainNGUI.SetActive(true);
		NavCtrl.Get().HideTutorialText();
		OBROZOTween.ResetButton(raceButton);
		OBROZOTween.ResetButton(collectButton);
		OBROZOTween.ResetButton(garageButton);
		
		// The hub button needs an existing GoopManager with at least one active challenge.
		challengesHubButton.SetActive(GoopManager.instance != null && GoopManager.instance.active_challenges() > 0);
		missionMadnessButton.SetActive(MissionMadnessUtil.MissionMadnessIsActive);

		if(GoopManager.instance != null && GoopManager.instance.has_session) {

			// Each language has its own message key, built from the lower-cased current language
			// name.
			var key = "motd_" + Language.CurrentLanguage().ToString().ToLower();

			var motdText = GoopManager.instance.get_title_setting_str(key,string.Empty);

			var lastShownMotd = eltero.UserData.GetString("lastMotd");
			// An empty message or one equal to the last shown is skipped, so each distinct message
			// appears only once.
			if(!string.IsNullOrEmpty(motdText) && motdText != lastShownMotd) {
				motd.SetActive(true);
				motdContent.GetComponent<UILabel>().text =  motdText;
				// The shown text is saved so later visits do not show it again until the server
				// text changes.
				eltero.UserData.SetString("lastMotd", motdText);
			}

		} 
		
		hasPushedButton = false;


	}

	void OnDisable ()
	{
		if(mainNGUI != null) mainNGUI.SetActive(false);
	}

	void ButtonClick(string buttonName) {
		switch(buttonName) {
		case "MainPlayButton":
			if(DoubleClickCheck()) NavCtrl.Get().go("garage",false);
			break;
		case "MainGarageButton":
			if(DoubleClickCheck()) NavCtrl.Get().go("cars",false);
			break;
		case "MainCollectButton":
			if(DoubleClickCheck()) NavCtrl.Get().go("collect",false);
			break;
		case "MainChallengesHubButton":
			GoToChallengesHub();
			break;
		case "MainMMButton":
			// The overlay buttons below skip DoubleClickCheck and can be opened more than once.
			NavCtrl.Get().overlay("missionmadness");
			break;
		case "MainLegalButton":
			NavCtrl.Get().overlay("legal");
			break;
		case "MainMoreGames":
			// The endpoint must be set before the parental overlay opens, so the gate knows where
			// to continue.
			ParentalGateCtrl.endpoint = "more_games";
			NavCtrl.Get().overlay("parental");
			break;
		}
	}

	void AnimateIn() {
		// DontRequireReceiver lets children without an animation handler ignore the message.
		gameObject.BroadcastMessage("OBROZOAnimateIn",SendMessageOptions.DontRequireReceiver);
	}

	void AnimateOut() {
		gameObject.BroadcastMessage("OBROZOAnimateOut",SendMessageOptions.DontRequireReceiver);
	}

	void Start() {
		
	}

	/// <summary>
	/// Returns true only for the first call after OnEnable; every later call returns false.
	/// </summary>
	bool DoubleClickCheck() {
		if(hasPushedButton) return false;
		hasPushedButton = true;
		return true;
	}


}
