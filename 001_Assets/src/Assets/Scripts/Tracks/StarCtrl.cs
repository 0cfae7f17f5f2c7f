using UnityEngine;

// One star of a track pod's rating: its "fill" child shows when the star is earned.
public class StarCtrl : MonoBehaviour
{
	public GameObject fill;

	public void FillStar()
	{
		fill.SetActive(true);
	}

	public void EmptyStar()
	{
		fill.SetActive(false);
	}
}
