/*
 * Keeps its collider overlay active while enabled. The register button hides the overlay and sends
 * NavCtrl a ButtonClick message with "TopNavRightButton".
 */
using UnityEngine;

public class NewMRSSystemNotificationOverlay : MonoBehaviour {

	public GameObject ColliderOverlay;

	public void OnCloseButton() {
		gameObject.SetActive(false);
	}

	public void OnRegisterButton() {
		gameObject.SetActive(false);
		NavCtrl.Get().SendMessage("ButtonClick", "TopNavRightButton");
	}


	void OnEnable() {
		ColliderOverlay.SetActive(true);
	}

	void OnDisable() {
		ColliderOverlay.SetActive(false);
	}

}
