/*
 * Forwards animate-in and animate-out requests as broadcast messages to this object and all its
 * children.
 */
using UnityEngine;

public class TopNavCtrl : OBROZOController 
{
	private void AnimateIn()
	{
		gameObject.BroadcastMessage("OBROZOAnimateIn", SendMessageOptions.DontRequireReceiver);
	}

	private void AnimateOut()
	{
		gameObject.BroadcastMessage("OBROZOAnimateOut", SendMessageOptions.DontRequireReceiver);
	}
}
