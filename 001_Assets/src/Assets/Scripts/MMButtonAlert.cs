using eltero;
using UnityEngine;

public class MMButtonAlert : MonoBehaviour
{
    private static string playerPrefsStr = "MMButtonAlertProgress";

    private void OnEnable ()
	{
		int ppref = eltero.UserData.HasKey (playerPrefsStr) ? eltero.UserData.GetInt (playerPrefsStr) : -1;
		int mmvalue = (int)MissionMadnessUtil.LatestMissionAvailable;

		var sequence = gameObject.GetComponent<TweenScale> ();
		if (ppref < mmvalue) {
			sequence.enabled = true;
			sequence.PlayForward ();
		} else {
			sequence.enabled = false;
		}
	}

	private void OnClick ()
	{
		UserData.SetInt (playerPrefsStr, (int)MissionMadnessUtil.LatestMissionAvailable);
		NavCtrl.Get ().overlay ("missionmadness");
	}

}
