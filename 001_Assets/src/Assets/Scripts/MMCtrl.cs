/*
 * Drives the mission overlay, which has three screens: intro, progress and reward. Go turns on
 * exactly one of them. On enable, the intro is shown if no badge is earned and the first mission
 * is available; otherwise the reward screen is shown if RewardsLogic has queued mission alerts,
 * and the progress screen if not. Each reward view takes one alert off the queue. The "next"
 * button repeats this until the queue is empty and then falls back to the progress screen, which
 * fills its texts from saved progress and broadcasts that progress to the badge children.
 */
using System;
using eltero;
using UnityEngine;
using System.Collections.Generic;

public class MMCtrl : MonoBehaviour {
	public UILabel missionTitle;
	public UILabel missionText;
	public UILabel missionHint;

	public GameObject introScreen;
	public GameObject progressScreen;
	public GameObject rewardScreen;

	public MMRewardCtrl rewardCtrl;

	/// <summary>
	/// The keys must match the names passed to Go; Awake fills the dictionary before the first
	/// OnEnable calls Go.
	/// </summary>
	private Dictionary<string, GameObject> screens = new Dictionary<string, GameObject>();

	public GameObject colliderOverlay;
	public GameObject missionNGUI;

	public void Close() {
		gameObject.SetActive(false);
	}

	public void GoProgress() {
		Go("progress");
	}

	public void StartMissionMadness() {
		// Starting should leave exactly one queued alert, the one for the first badge, and the
		// reward screen then shows it.
		if(MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge1)) {
			RewardsLogic.start_mission_madness();

			// if the mission wasn't unlocked it'll break
			if(RewardsLogic.mission_madness_alert_count != 1) {
				gameObject.SetActive(false);

				Debug.Log("Trying to start mission madness but got alert count of " + RewardsLogic.mission_madness_alert_count);
				return;
			}

			Go("reward");
		} else {
			Go("progress");
		}
	}

	private void Awake() {
		screens.Add("intro", introScreen);
		screens.Add("progress", progressScreen);
		screens.Add("reward", rewardScreen);
	}

	private void OnEnable ()
	{
		colliderOverlay.SetActive(true);
		missionNGUI.SetActive(true);
		// The intro only appears before any badge is earned; if the first mission is not yet
		// available, the later checks decide which screen to show.
		if(Progress.auxillary_state().mm_progress == Progress.MissionMadness.None && 
		   MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge1)) {
			Go("intro");
		} else if(RewardsLogic.mission_madness_alert_count > 0) {
			Go("reward");
		} else {
			Go("progress");
		}
	}

	private void OnDisable ()
	{
		// The null checks matter during teardown, when the referenced objects may already be
		// destroyed, which Unity's `==` treats as null.
		if(colliderOverlay != null) colliderOverlay.SetActive(false);
		if(missionNGUI != null) missionNGUI.SetActive(false);
	}

	private void Go(string screenName) {
		foreach(var pair in screens) {
			// A name that matches no key hides every screen.
			pair.Value.SetActive(pair.Key == screenName); 
		}
		if(screenName == "progress") {
			UpdateProgressScreen();
		}
		if(screenName == "reward") {
			// Showing the reward screen takes an alert off the queue, so each visit to it uses up
			// one alert.
			rewardCtrl.SetMission(RewardsLogic.deque_mission_madness_alert());
		}
	}

	private void UpdateProgressScreen()
	{
		Progress.AuxillaryState _state = Progress.auxillary_state();

		// When the next mission is not out yet, the placeholder text replaces whatever the current
		// progress would show.
		if(!MissionMadnessUtil.NextMissionIsAvailable(_state.mm_progress)) {
			missionTitle.text = "NEXT MISSION COMING SOON";
			missionText.text = "Come back to complete the next mission and earn awesome new cars available exclusively at Welleria Stores. Take the challenge and complete all the missions to win the ultimate GOLDEN CAR!";
			missionHint.text = string.Empty;
		} else {
			switch(_state.mm_progress)
			{
				case Progress.MissionMadness.Badge1:
					missionTitle.text = "MISSION 2";
					missionText.text = "Collect 2 HW CITY cars or scan the exclusive Bone Shaker car to complete the next mission.";
					missionHint.text = "Hint: Find the Bone Shaker vehicle at participating Welleria stores and scan the QR code on pack OR enter the code.";
					break;
				case Progress.MissionMadness.Badge2:
					missionTitle.text = "MISSION 3";
					missionText.text = "Collect 2 HW OFF-ROAD cars or scan the exclusive Triumph TR6 car to reveal the next task.";
					missionHint.text = "Hint: Find the Triumph TR6 vehicle at participating Welleria stores and scan the QR code on pack OR enter the code.";
					break;
				case Progress.MissionMadness.Badge3:
					missionTitle.text = "MISSION 4";
					missionText.text = "Collect 2 HW RACE cars or scan the exclusive '06 Dodge Viper SRT10 to get one step closer to that Golden Car!";
					missionHint.text = "Hint: Find the '06 Dodge Viper SRT10 at participating Welleria stores and scan the QR code on pack OR enter the code.";
					break;
				case Progress.MissionMadness.Badge4:
					missionTitle.text = "MISSION 5";
					missionText.text = "Collect 2 HW WORKSHOP cars or scan the exclusive ’66 Chevy Nova to win the elusive and super-rare Golden Car and find out what the Final Mission is!";
					missionHint.text = "Hint: Find the ’66 Chevy Nova at participating Welleria stores and scan the QR code on pack OR enter the code.";
					break;
				case Progress.MissionMadness.Badge5:
					missionTitle.text = "MISSION 6";
					missionText.text = "Now that you have all four exclusive cars you can RACE one of them in the SHOWDOWN game to earn your final prize— the super-rare GOLDEN QUICK N SIK car!";
					missionHint.text = string.Empty;
					break;
				case Progress.MissionMadness.GoldenCar:
					missionTitle.text = "YOU RULE!";
					missionText.text = "You completed all the missions and you earned the GOLDEN QUICK N SIK car!";
					missionHint.text = "This one-of-a-kind ride will race on all terrains in Hot Wheels SHOWDOWN and earn you mega points! Congratulations!";
					break;
				default:
					missionTitle.text = string.Empty;
					missionText.text = string.Empty;
					missionHint.text = string.Empty;
					break;
			}
		}

		if(progressScreen.activeSelf) {
			// Go activates the screen before calling this method, so on that path the broadcast
			// always runs; the progress value is the sequence number MMBadge compares against.
			gameObject.BroadcastMessage("ShowSequence",(int)_state.mm_progress);
		}

	}

	void ButtonClick(string buttonName) {
		switch(buttonName) {
		case "MissionCloseButton":
			gameObject.SetActive(false);
			break;
		case "MMRewardNextButton":
			// Each press shows the next queued alert until none are left.
			if(RewardsLogic.mission_madness_alert_count > 0) {
				rewardCtrl.SetMission(RewardsLogic.deque_mission_madness_alert());
			} else {
				Go("progress");
			}
			break;
		case "MMStartButton":
			StartMissionMadness();
			break;
		}
	}
}
