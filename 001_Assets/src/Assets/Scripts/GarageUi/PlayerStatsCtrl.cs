/*
 * Builds a garage stats panel each time the object is enabled. It scans every available car once
 * to find the one raced most and to sum all races, then shows that car's name and thumbnail. It
 * spawns one prefab line for each of four stats and lists up to four unlocked achievements.
 * Spawned children are destroyed at the start of each refresh and again on disable, so repeated
 * visits do not stack duplicate lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using eltero;

public class PlayerStatsCtrl : MonoBehaviour {
	public GameObject statContainer;
	public GameObject statPrefab;

	public GameObject favoriteCar;
	public GameObject favoriteCarName;

	public GameObject achievementPrefab;
	public GameObject achievementContainer;

	/// <summary>
	/// Reused list of the stat lines to show; it is cleared and rebuilt on every refresh.
	/// </summary>
	List<StatLineCtrl.Stat> stats = new List<StatLineCtrl.Stat>();

	void UpdateStats ()
	{


		var state = Progress.player_state ();
		// This local shadows the field of the same name: `stats` here is the player's saved stats,
		// and `this.stats` is the display list.
		var stats = state.stats;

		// The first available car is the default, so it stays the favourite when no car has more
		// than zero races.
		var favoriteCarId = Progress.cars_available ()[0];
		int favoriteCarAmount = 0;
		int totalRaces = 0;

		foreach (var carName in Progress.cars_available()) {


			var carState = Progress.car_state(carName);

			// Strict `>` keeps the earliest car on a tie, so races of 3, 5, 5 pick the second car.
			if(carState.stats.total_races > favoriteCarAmount) {
				favoriteCarId  = carName;
				favoriteCarAmount = carState.stats.total_races;
			}

			totalRaces  += carState.stats.total_races;
		}

		ClearStats ();

		var properties = CarResourceManager.properties (favoriteCarId);

		favoriteCarName.GetComponent<UILabel> ().text = properties.name;
		favoriteCar.GetComponent<UITexture> ().mainTexture = AssetBundleManager.Instance.load_car_thumbnail_texture(favoriteCarId);

		this.stats.Clear ();

		var stat = new StatLineCtrl.Stat();
		stat.localization_token = "GARAGE_STAT_TOTAL_PLAYED";
		// The cast drops any fractional part, and the time format reads the value as whole
		// seconds.
		stat.value = (int)(stats.total_application_time);
		stat.format = StatLineCtrl.StatFormat.time;

		this.stats.Add(stat);

		stat = new StatLineCtrl.Stat();
		stat.localization_token = "GARAGE_STAT_TOTAL_RACES";
		stat.value = totalRaces;
		stat.format = StatLineCtrl.StatFormat.number;

		this.stats.Add(stat);

		stat = new StatLineCtrl.Stat();
		stat.localization_token = "GARAGE_STAT_TOTAL_COINS";
		stat.value = state.coins;
		stat.format = StatLineCtrl.StatFormat.number;
		
		this.stats.Add(stat);

		stat = new StatLineCtrl.Stat();
		stat.localization_token = "GARAGE_STAT_TOTAL_CARS";
		stat.value = Progress.cars_available().Count;
		stat.format = StatLineCtrl.StatFormat.number;
		
		this.stats.Add(stat);

		for(int i = 0; i < this.stats.Count; i++) {


			var statLine = NGUITools.AddChild(statContainer,statPrefab);
			statLine.GetComponent<StatLineCtrl>().SetStat (this.stats[i]);

		}

		// The grid lays out the newly added children on its next update rather than right away.
		statContainer.GetComponent<UIGrid> ().repositionNow = true;

		int achCount = 0;
		foreach(var ach in AchievementsMgr.GetAchievementsList()) {
			
			var info = AchievementsMgr.GetAchievementInfo(ach);
			if(Progress.achievement_unlocked(ach)) {
				var label = NGUITools.AddChild(achievementContainer,achievementPrefab);

				label.GetComponentInChildren<UILocalize>().key = info.displayName;
				label.GetComponentInChildren<UIToggle>().value = true;

				achCount++;
			}

			// The check runs after every achievement, locked or not, so the list stops as soon as
			// four unlocked ones are shown.
			if(achCount >= 4) break;

		} 

	}

	void OnEnable ()
	{
		UpdateStats ();

		// The achievement grid is repositioned here, after UpdateStats has added its children.
		achievementContainer.GetComponent<UIGrid>().repositionNow = true;
	}

	void ClearStats ()
	{
		foreach(Transform child in statContainer.GetComponent<UIGrid> ().GetChildList()) {
			GameObject.Destroy(child.gameObject);
		}

		foreach(Transform child in achievementContainer.GetComponent<UIGrid> ().GetChildList()) {
			GameObject.Destroy(child.gameObject);
		}
	}

	void OnDisable ()
	{
		ClearStats ();
	}

}
