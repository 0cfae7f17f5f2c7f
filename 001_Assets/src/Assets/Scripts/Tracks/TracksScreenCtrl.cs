/*
 * Builds the track selection screen for the environment held in a static field. On enable it
 * gathers every track id across all difficulties, splits them between two containers, creates a
 * pod for each id and copies saved state into it. Pods are destroyed on disable and rebuilt after
 * a purchase, so the tracks list matches the live pods and their order, and that order also picks
 * each pod's sprite. Confirming the buy overlay deducts coins and marks the track unlocked, or
 * shows the failure panel when coins fall short. In the tutorial only the first pod's button is
 * permitted and emphasised.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using eltero;

public class TracksScreenCtrl : MonoBehaviour
{
	/// <summary>
	/// Static so another screen can choose the environment and mode before this one is enabled;
	/// TrackPodSmallCtrl reads mode when it loads a track.
	/// </summary>
	public static TrackResourceManager.Environment environment = 0;
	public static track.Config.Mode mode;

	public GameObject[] tracksContainers = new GameObject[2];
	public GameObject trackPodSmallPrefab;
	public GameObject buyOverlay, buyMainOverlay, buyFailureOverlay;
	public GameObject buyCostText;

	public Sprite[] cityTrackSprites = new Sprite[8];
	public Sprite[] raceTrackSprites = new Sprite[8];
	public Sprite[] workshopTrackSprites = new Sprite[8];
	public Sprite[] offroadTrackSprites = new Sprite[8];

	public TutorialCtrl tutorialCtrl;
	private List<GameObject> tracks = new List<GameObject>();
	private Dictionary<TrackResourceManager.Environment, Sprite[]> trackSprites = new Dictionary<TrackResourceManager.Environment, Sprite[]>();
	private string buyTrackID;
	private int buyTrackCost;
	
	void OnEnable()
	{
		// Filled again on every enable; assigning through the indexer overwrites, so repeated
		// enables do not throw as Add would.
		trackSprites[TrackResourceManager.Environment.City] = cityTrackSprites;
		trackSprites[TrackResourceManager.Environment.Race] = raceTrackSprites;
		trackSprites[TrackResourceManager.Environment.Workshop] = workshopTrackSprites;
		trackSprites[TrackResourceManager.Environment.OffRoad] = offroadTrackSprites;

		InitTracks ();
		if (Tutorial.Active())
		{
			// Assumes at least one track exists; the first pod gets the tutorial button name,
			// which is the only one permitted below.
			tracks[0].GetComponentInChildren<OBROZOButtonBehavior>().buttonName = "TrackPodSmallTutorialButton";
			foreach (GameObject track in tracks)
			{
				OBROZOTween.DarkenButton(track);
			}
			OBROZOTween.EmphasizeButton(tracks[0]);
			OBROZOButtonBehavior.SetPermittedButtons(new string[]{"TrackPodSmallTutorialButton"});
			NavCtrl.Get().ShowTutorialText();
			NavCtrl.Get().SetTutorialText("TUT_CHOOSE_TRACK");
		}
	}

	void InitTracks ()
	{
		List<string>[] trackParts = new List<string>[2];
		List<string> ids = new List<string>();
		
		buyOverlay.SetActive(false);

		// Ids are collected in difficulty enum order, and within each difficulty in the order
		// track_ids returns them.
		foreach (TrackResourceManager.Difficulty diff in System.Enum.GetValues(typeof(TrackResourceManager.Difficulty)))
		{
			string[] names = TrackResourceManager.track_ids(environment, diff);
			foreach (string id in names)
			{
				ids.Add(id);
			}
		}

		// The first half rounds up: 7 ids give 4 pods in the first container and 3 in the second.
		int count = (int) System.Math.Ceiling((float)ids.Count / 2.0);
		trackParts[0] = ids.Take(count).ToList();
		trackParts[1] = ids.Skip(count).ToList();
		
		for (int i = 0; i < trackParts.Length; ++i)
		{
			OBROZOLayout layout = tracksContainers[i].GetComponent<OBROZOLayout>();
			layout.components = new GameObject[trackParts[i].Count];

			for (int j = 0; j < trackParts[i].Count; ++j)
			{
				string id = trackParts[i][j];
				TrackResourceManager.Properties track_properties = TrackResourceManager.properties (id);
				Progress.TrackState track_state = Progress.track_state (id);
				
				GameObject track = Instantiate (trackPodSmallPrefab, Vector3.zero, transform.rotation) as GameObject;
				track.transform.parent = tracksContainers[i].transform;
				// Setting the parent keeps the world scale, so the local scale is reset to 1
				// afterwards.
				track.transform.localScale = new Vector3 (1, 1, 1);
				
				layout.components[j] = track;
				
				TrackPodSmallCtrl ctrl = track.GetComponent<TrackPodSmallCtrl> ();
				ctrl.trackID = id;
				ctrl.trackTitle = track_properties.name;
				ctrl.trackDifficulty = track_properties.difficulty;
				ctrl.trackUnlocked = track_state.unlocked;
				ctrl.needsUpdate = true;
				// Every pod gets this same cost, which the buy overlay later reads from the pod.
				ctrl.cost = 10000;
				ctrl.numStars = track_state.stats.max_stars;

				//Hack
				if (trackSprites[environment].Length > tracks.Count)
				{
					ctrl.trackSprite = trackSprites[environment][tracks.Count];
				}

				tracks.Add (track);
			}
			
			// Collapses without animation so the SlideOut call below can animate the pods into a
			// horizontal stack.
			layout.Collapse(false);
		}
		
		//for single track pod in tutorial
		if (tutorialCtrl.gameObject.activeSelf)
		{
			tutorialCtrl.TracksButtons(tracks[0]);
		}
		SlideOut();
}

	void DestroyTracks ()
	{
		foreach (GameObject track in tracks)
		{
			// Clearing the list right away lets the next InitTracks restart sprite indexing at
			// zero.
			Destroy(track);
		}
		tracks.Clear ();
	}

	void OnDisable()
	{
		DestroyTracks ();
	}

	private void SlideOut (bool animate = true)
	{
		foreach (GameObject obj in tracksContainers)
		{
			obj.GetComponent<OBROZOLayout>().HorizontalStack(animate);
		}
	}
	
	private void SlideIn (bool animate = true)
	{
		foreach (GameObject obj in tracksContainers)
		{
			obj.GetComponent<OBROZOLayout>().Collapse(animate);
		}
	}

	private void BuyTrack ()
	{
		Progress.PlayerState player = Progress.player_state ();
		Progress.TrackState track = Progress.track_state (buyTrackID);
		
		// Example: 9000 coins against a cost of 10000 swaps to the failure panel and leaves the
		// buy overlay open.
		if (player.coins < buyTrackCost)
		{
			buyMainOverlay.SetActive (false);
			buyFailureOverlay.SetActive (true);
		}
		else
		{
			track.unlocked = true;
			Progress.set_track_state (buyTrackID, track);

			player.coins -= buyTrackCost;
			Progress.set_player_state (player);
			
			buyOverlay.SetActive (false);
			// Rebuilds every pod so the newly unlocked one shows its description instead of its
			// cost.
			DestroyTracks ();
			InitTracks ();
		}
	}

	/*****
	**
	** Button handlers
	**
	*****/

	private void TrackScreenCtrlBuyTrack (TrackPodSmallCtrl ctrl)
	{
		buyOverlay.SetActive (true);
		
		buyMainOverlay.SetActive (true);
		buyFailureOverlay.SetActive (false);
		
		// Records which track and cost BuyTrack will use when the confirm button is pressed.
		buyTrackCost = ctrl.cost;
		buyTrackID = ctrl.trackID;
		
		buyCostText.GetComponent<TextMesh>().text = Language.FormatInteger (buyTrackCost);
	}

	void ButtonClick (string buttonName)
	{
		switch (buttonName)
		{
		case "TrackBuyConfirmButton":
			BuyTrack ();
			break;
		
		case "TrackBuyCancelButton":
		case "TrackBuyCloseButton":
			buyOverlay.SetActive(false);
			break;
		}
	}
}
