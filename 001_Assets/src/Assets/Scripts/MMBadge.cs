/*
 * Shows badge `sequence` as earned once mission progress reaches it, and highlights it when it is
 * the next badge to earn. With progress 2, badges 1 and 2 are revealed and badge 3 is toggled on.
 */
using UnityEngine;
using eltero;

public class MMBadge : MonoBehaviour {

	public GameObject questionSprite;
	public GameObject badgeSprite;
	public int sequence;

	void ShowSequence(int current) {
		gameObject.GetComponent<UIToggle> ().value = current == sequence - 1;
		if(current >= sequence) {
			questionSprite.SetActive(false);
			badgeSprite.SetActive(true);
		} else {
			questionSprite.SetActive(true);
			badgeSprite.SetActive(false);
		}
	}
}
