using UnityEngine;

// Which Mission Madness missions are released. The title setting "mission_madness" holds the latest released
// mission as a number (0 none, 1 Badge1 ... 6 GoldenCar); the last value read is kept in PlayerPrefs for offline
// use, as GoopManager keeps "active_challenges".
public class MissionMadnessUtil
{
	private const string LATEST_MISSION_KEY = "mission_madness";

	public static Progress.MissionMadness LatestMissionAvailable
	{
		get
		{
			int latest;
			if (GoopManager.instance != null && GoopManager.instance.are_title_settings_available)
			{
				latest = (int)GoopManager.instance.get_title_setting_num(LATEST_MISSION_KEY, 0);
				// Every online read rewrites the cached value, so this getter writes to
				// PlayerPrefs on each call.
				PlayerPrefs.SetInt(LATEST_MISSION_KEY, latest);
			}
			else
			{
				latest = PlayerPrefs.GetInt(LATEST_MISSION_KEY, 0);
			}
			// The clamp keeps out-of-range setting or cached values within 0 to GoldenCar.
			return (Progress.MissionMadness)Mathf.Clamp(latest, 0, (int)Progress.MissionMadness.GoldenCar);
		}
	}

	public static bool MissionMadnessIsActive
	{
		get { return MissionIsAvailable(Progress.MissionMadness.Badge1); }
	}

	public static bool MissionIsAvailable(Progress.MissionMadness mission)
	{
		// With a latest value of 0, no mission from Badge1 on is available.
		return (int)mission <= (int)LatestMissionAvailable;
	}

	// Whether the mission after the one reached is released; the golden car is the last, nothing comes after it.
	public static bool NextMissionIsAvailable(Progress.MissionMadness reached)
	{
		// reached + 1 relies on the mission values being consecutive.
		return reached == Progress.MissionMadness.GoldenCar || MissionIsAvailable(reached + 1);
	}
}
