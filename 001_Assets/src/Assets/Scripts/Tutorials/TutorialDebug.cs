/*
 * Finishes the tutorial when this object's collider is clicked.
 */
using UnityEngine;

public class TutorialDebug : MonoBehaviour
{
	void OnMouseDown ()
	{
		Tutorial.Finish();
	}
}
