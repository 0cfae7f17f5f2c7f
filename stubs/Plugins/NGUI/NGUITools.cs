// Stands in for NGUI's NGUITools, NGUIText and UICamera (the calls the game makes).
using UnityEngine;

public static class NGUITools
{
	public static GameObject AddChild (GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab) as GameObject;
		Transform t = go.transform;
		t.parent = parent.transform;
		t.localPosition = Vector3.zero;
		t.localRotation = Quaternion.identity;
		t.localScale = Vector3.one;
		go.layer = parent.layer;
		return go;
	}
}

public static class NGUIText
{
	// Steps index past the markup symbol ([b], [/url], [FFFFFF], [-], ...) that starts at it, if one does.
	public static bool ParseSymbol (string text, ref int index)
	{
		if (index >= text.Length || text[index] != '[') return false;
		int end = text.IndexOf(']', index + 1);
		if (end < 0) return false;
		string s = text.Substring(index + 1, end - index - 1);
		switch (s)
		{
			case "-": case "b": case "i": case "u": case "s": case "c": case "sub": case "sup":
			case "/b": case "/i": case "/u": case "/s": case "/c": case "/sub": case "/sup": case "/url":
				break;
			default:
				if (!s.StartsWith("url=") && !((s.Length == 6 || s.Length == 8) && IsHex(s))) return false;
				break;
		}
		index = end + 1;
		return true;
	}

	static bool IsHex (string s)
	{
		foreach (char c in s) if (!System.Uri.IsHexDigit(c)) return false;
		return true;
	}
}

public class UICamera : MonoBehaviour
{
	public static RaycastHit lastHit;
	public static GameObject fallThrough;	// gets the clicks that hit no widget

	// Host: a tap on go (null: on nothing) sends NGUI's OnClick to it, or to fallThrough when nothing takes it.
	public static void HostClick (GameObject go)
	{
		if (go != null && (!go.activeInHierarchy || (go.GetComponent<Collider>() != null && !go.GetComponent<Collider>().enabled))) go = null;
		if (go == null) go = fallThrough;
		if (go != null) go.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
	}
}
