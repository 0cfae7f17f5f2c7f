/*
 * Restarts the qrAnimGroup animation from the beginning whenever enabled; on disable it stops and
 * rewinds the animation, then calls doneDelegate if one is set.
 */
using UnityEngine;

public class QRIntroHelp : MonoBehaviour {
	public GameObject qrAnimGroup;

	void Awake(){
	}	

	void Start () {
	}

	public delegate void DoneDelegate();

	public DoneDelegate doneDelegate;

	void OnEnable(){
		qrAnimGroup.animation.Stop();
		qrAnimGroup.animation.Rewind();
		qrAnimGroup.animation.Play();
	}

	void OnDisable(){
		qrAnimGroup.animation.Stop();
		qrAnimGroup.animation.Rewind();

		if (doneDelegate != null){
			doneDelegate();
		}
	}
}
