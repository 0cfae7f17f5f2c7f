using UnityEngine;

public class CarRewardOverlayDemo : MonoBehaviour {
	
	public GameObject carRewardOverlay;


	// Use this for initialization
	void Start () {
		carRewardOverlay.SetActive(true);
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
