/*
 * Keeps the collider overlay active while enabled. Its two actions either just hide the panel, or
 * hide it and then call NavCtrl's Logout.
 */
using UnityEngine;
using eltero;

public class LogoutCtrl : MonoBehaviour {

	public GameObject colliderOverlay;

	public void DoClose() {
		gameObject.SetActive(false);
	}

	public void DoLogout() {
		gameObject.SetActive(false);
		NavCtrl.Get().Logout();
	}

	void OnEnable() {
		colliderOverlay.SetActive(true);
	}

	void OnDisable() {
		colliderOverlay.SetActive(false);
	}

}
