/*
 * Pulses the mission button with a scale tween while a newer mission is available than the one
 * stored at the last click. Clicking stores the current latest mission and opens the mission
 * overlay. With no stored key, -1 makes the first available mission pulse.
 */
using eltero;
using UnityEngine;

public class MMButtonAlert : MonoBehaviour
{
    private static string playerPrefsStr = "MMButtonAlertProgress";

    private void OnEnable ()
	{
		int ppref = eltero.UserData.HasKey (playerPrefsStr) ? eltero.UserData.GetInt (playerPrefsStr) : -1;
		int mmvalue = (int)MissionMadnessUtil.LatestMissionAvailable;

		var tween = gameObject.GetComponent<TweenScale> ();
		if (ppref < mmvalue) {
			tween.enabled = true;
			tween.PlayForward ();
		} else {
			tween.enabled = false;
		}
	}

	private void OnClick ()
	{
		UserData.SetInt (playerPrefsStr, (int)MissionMadnessUtil.LatestMissionAvailable);
		NavCtrl.Get ().overlay ("missionmadness");
	}

}
