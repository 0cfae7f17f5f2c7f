/*
 * Turns on a collider overlay while the message panel is active and turns it off when the panel is
 * disabled, if the overlay still exists.
 */
using UnityEngine;

public class MotdCtrl : MonoBehaviour
{
    public GameObject colliderOverlay;

    private void OnEnable ()
	{
		colliderOverlay.SetActive(true);
	}

	private void OnDisable ()
	{
		if(colliderOverlay) colliderOverlay.SetActive(false);
	}
	

}
