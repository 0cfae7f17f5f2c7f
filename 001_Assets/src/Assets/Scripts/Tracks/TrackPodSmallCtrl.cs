/*
 * Displays one small track pod. Its public fields are filled from outside, and needsUpdate makes
 * the next Update copy them once into the overlays, title meshes, stars and sprite. Clicking an
 * unlocked pod starts the track, going through the controls screen first when no control scheme
 * has been stored. Clicking a locked pod opens the unlock overlay for it. During the tutorial's
 * track step, the click instead opens the unlock overlay with fixed track values and reports the
 * click to the tutorial.
 */
using UnityEngine;
using eltero;

public class TrackPodSmallCtrl : MonoBehaviour
{
	public string trackID;
	public string trackTitle;
	public Sprite trackSprite;
	public TrackResourceManager.Difficulty trackDifficulty;
	public bool trackUnlocked = false;
	public int cost;
	public int numStars = 2;
	
	public TextMesh[] trackTitleTextMesh = new TextMesh[2];
	public TextMesh costTextMesh;
	public GameObject descriptionOverlay;
	public GameObject costOverlay;
	public StarCtrl[] stars = new StarCtrl[3];
	
	public bool needsUpdate = true;

	// Update is called once per frame
	void Update ()
	{
		// Redraws only once per request; callers set needsUpdate to ask for a refresh.
		if (needsUpdate) {
			UpdateData ();
			needsUpdate = false;
		}
	}

	void UpdateData ()
	{
		SpriteRenderer renderer = GetComponent<SpriteRenderer>();

		// Locked pods show the cost overlay and unlocked pods show the description.
		costOverlay.SetActive (!trackUnlocked);
		descriptionOverlay.SetActive (trackUnlocked);
		costTextMesh.text = Language.FormatInteger (cost);
		
		for (int i=0; i<trackTitleTextMesh.Length; i++)
		{
			trackTitleTextMesh[i].text = trackTitle;
		}

		// Example: numStars 2 with three stars fills stars 0 and 1 and empties star 2; any value
		// at or above the array length fills them all.
		for (int i=0; i<stars.Length; i++)
		{
			if (i<numStars)
			{
				stars[i].FillStar();
			}
			else
			{
				stars[i].EmptyStar();
			}
		}

		renderer.sprite = trackSprite;
	}
	
	private void ButtonClick(string buttonName)
	{
		switch (buttonName) {

		case "TrackPodSmallButton":
		case "TrackPodSmallTutorialButton":

			if (trackUnlocked)
			{	
				if (TutorialCtrl.currentStep == TutorialCtrl.Steps.GotoRaceTrack) 
				{
					TrackUnlockCtrl.trackId = "city_easy_001";
					TrackUnlockCtrl.trackName = TrackResourceManager.properties("city_easy_002").name;
					NavCtrl.Get().overlay("trackUnlock");
					NavCtrl.Get().TutorialActionEvent(TutorialCtrl.Actions.TrackClick);
				}
				else if (SettingsCtrl.hasSetGameControls)
				{
					// Start track
					loadTrack();
				}
				else
				{
					// Show controls screen so user can set controlls
					NavCtrl.Get().showCarControlSelectBeforeTrackPlay(delegate(){
						loadTrack();
					});
				}
			}
			else
			{
				// Passes the pod's title and id to the unlock overlay through static fields before
				// opening it.
				TrackUnlockCtrl.trackName = trackTitle;
				TrackUnlockCtrl.trackId = trackID;
				NavCtrl.Get().overlay("trackUnlock");
			}
		
			// Runs after either branch, so any click in an active tutorial moves it to the collect
			// step and clears the permitted-button list.
			if (Tutorial.Active())
			{
				Tutorial.SetStep(Tutorial.Steps.GoToCollect);
				NavCtrl.Get().HideTutorialText();
				OBROZOButtonBehavior.ClearPermittedButtons();
				TealiumManager.SendTutorialEvent("play");
			}
			break;
		}
	}

	private void loadTrack()
	{
		// The tracks screen's static mode decides whether the track is configured as a ghost run
		// or a competition before loading.
		if (TracksScreenCtrl.mode == track.Config.Mode.ghost) {
			track.Config.set_for_ghost(trackID);
		} else {
			track.Config.set_for_competition(trackID);
		}
		Loader.load_track();
		
	}

}
