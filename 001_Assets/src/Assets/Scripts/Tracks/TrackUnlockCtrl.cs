/*
 * Shows the unlock screen for one track, described by static fields that are set before the object
 * is enabled, and starts that track on demand. Awake builds a fixed order of track ids with
 * localized names. OnEnable uses these to name the previous track in the objective text, and it
 * enables the play button only when the track is unlocked.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class TrackUnlockCtrl : MonoBehaviour
{
	public static string trackName = string.Empty;
	public static string trackId = string.Empty;
	public static TrackResourceManager.Difficulty difficulty;
	public static TrackResourceManager.Environment environment;
	public static int sequence;

	public GameObject objectiveDescription;
	public GameObject colliderOverlay;
	public GameObject trackNameLabel;
	public GameObject playButton;
	
	private string prevTrackId;
	private List<string> trackProgression = new List<string>();
	private Dictionary<string, string> trackId2Name = new Dictionary<string, string>();

	void Awake()
	{
		trackProgression.Add("easy_001");
		trackProgression.Add("easy_002");
		trackProgression.Add("easy_003");
		trackProgression.Add("medium_001");
		trackProgression.Add("medium_002");
		trackProgression.Add("hard_001");
		trackProgression.Add("hard_002");
		trackProgression.Add("expert_001");
		
		trackId2Name.Add("easy_001",Language.Get("DIFF_EASY")+"-1");
		trackId2Name.Add("easy_002",Language.Get("DIFF_EASY")+"-2");
		trackId2Name.Add("easy_003",Language.Get("DIFF_EASY")+"-3");
		trackId2Name.Add("medium_001",Language.Get("DIFF_MEDIUM")+"-1");
		trackId2Name.Add("medium_002",Language.Get("DIFF_MEDIUM")+"-2");
		trackId2Name.Add("hard_001",Language.Get("DIFF_HARD")+"-1");
		trackId2Name.Add("hard_002",Language.Get("DIFF_HARD")+"-2");
		trackId2Name.Add("expert_001",Language.Get("DIFF_EXPERT")+"-1");
	}

	void OnEnable()
	{
		// The id is split once at the first underscore, so trackId must contain one, and the
		// remainder must be one of the listed ids; for example "a_easy_002" yields "easy_002",
		// index 1, and previous track "easy_001".
		string[] idParts = trackId.Split(new char[] { '_' }, 2);
		int index = trackProgression.IndexOf(idParts[1]);
		bool firstInDifficulty = false;
		// The first track has no predecessor, so index becomes 1 and prevID points back to
		// "easy_001" itself, which the title then shows.
		if(index == 0)
		{
			index = 1;
			firstInDifficulty = true;
		}
		string prevID = trackProgression[index-1];
		string prevName = trackId2Name[prevID];

		playButton.GetComponent<UIButton>().isEnabled = Progress.track_state(trackId).unlocked;
		colliderOverlay.SetActive (true);
		trackNameLabel.GetComponent<UILabel>().text = (firstInDifficulty)? prevName.ToUpper():trackName.ToUpper();
		objectiveDescription.GetComponent<UILabel>().text = Language.Get("TRACK_UNLOCK_OBJECTIVE")
			.Replace("__TRACK_NAME__", trackName.ToUpper())
			.Replace("__PREV_TRACK_NAME__", prevName.ToUpper());
	}

	void OnDisable()
	{
		if(colliderOverlay != null)
			colliderOverlay.SetActive (false);
	}
	
	public void Close()
	{
		gameObject.SetActive(false);
	}
	
	/// <summary>
	/// The track loads at once if game controls are already set; otherwise it loads after the
	/// control selection screen calls back.
	/// </summary>
	public void GoPlay()
	{
		Close();

		if (SettingsCtrl.hasSetGameControls)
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

	void loadTrack()
	{
		track.Config.set_for_competition(trackId);
		Loader.load_track();
	}
}
