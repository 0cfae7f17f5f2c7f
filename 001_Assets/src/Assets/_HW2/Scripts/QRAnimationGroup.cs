/*
 * Hides the qrIntroHelp object and logs a message when animationEnded is invoked.
 */
using UnityEngine;

public class QRAnimationGroup : MonoBehaviour {

	public GameObject qrIntroHelp;

	void animationEnded(){
		qrIntroHelp.SetActive(false);
		Debug.Log("QR Animation Ended - setting parent GameObject to inactive");
	}
}
