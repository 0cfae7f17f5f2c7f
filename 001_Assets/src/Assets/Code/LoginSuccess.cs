/*
 * Five seconds after each enable, calls any AccountNav method on this object or its ancestors with
 * "close".
 */
using UnityEngine;

public class LoginSuccess : MonoBehaviour
{
	void OnEnable() {
		Invoke("closeMe", 5.0f);
	}
	
	void closeMe() {
		SendMessageUpwards("AccountNav", "close", SendMessageOptions.DontRequireReceiver);
	}
	

}
