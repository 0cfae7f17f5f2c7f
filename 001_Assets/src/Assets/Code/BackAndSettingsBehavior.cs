/*
 * Swaps this object's sprite to backSprite for the name "back", and to settingsSprite for any
 * other name.
 */
using UnityEngine;

public class BackAndSettingsBehavior : MonoBehaviour {
	
	public Sprite settingsSprite;
	public Sprite backSprite;
	
	public void showButton(string buttonName) {
		if (buttonName == "back" ) {
			gameObject.GetComponent<SpriteRenderer>().sprite = backSprite;
		} else {
			gameObject.GetComponent<SpriteRenderer>().sprite = settingsSprite;
		}
	}
}
