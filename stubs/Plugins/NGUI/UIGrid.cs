// Stands in for NGUI's UIGrid: lays its children out in cells.
using System.Collections.Generic;
using UnityEngine;

// NGUI's list type: a List with `size`.
public class BetterList<T> : List<T>
{
	/// <summary>
	/// NGUI's own BetterList is a standalone class that keeps its own array and counter; here it
	/// derives from List and size just reads Count.
	/// </summary>
	public int size { get { return Count; } }
}

public class UIGrid : MonoBehaviour
{
	public enum Arrangement { Horizontal, Vertical }

	public Arrangement arrangement = Arrangement.Horizontal;
	public int maxPerLine = 0;
	public float cellWidth = 200f;
	public float cellHeight = 200f;
	public bool hideInactive = false;
	public bool repositionNow = false;

	public BetterList<Transform> GetChildList ()
	{
		BetterList<Transform> list = new BetterList<Transform>();
		for (int i = 0; i < transform.childCount; ++i)
		{
			Transform t = transform.GetChild(i);
			if (!hideInactive || t.gameObject.activeSelf) list.Add(t);
		}
		return list;
	}

	void Start () { Reposition(); }

	void Update ()
	{
		if (!repositionNow) return;
		repositionNow = false;
		Reposition();
	}

	public void Reposition ()
	{
		int x = 0, y = 0;
		foreach (Transform t in GetChildList())
		{
			float z = t.localPosition.z;
			t.localPosition = arrangement == Arrangement.Horizontal ?
				new Vector3(cellWidth * x, -cellHeight * y, z) : new Vector3(cellWidth * y, -cellHeight * x, z);
			if (++x >= maxPerLine && maxPerLine > 0) { x = 0; ++y; }
		}
	}
}
