// Stands in for NGUI's widgets and controls (UILabel, UIButton, UIToggle, UIInput, UITexture, UILocalize, UIScrollView, UIDragScrollView).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class UILabel : MonoBehaviour
{
	public string text = "";
	public Color color = Color.white;

	// Nothing is laid out here: a point anywhere on the label leads to its first [url=...] link.
	public string GetUrlAtPosition (Vector3 worldPos)
	{
		Match m = Regex.Match(text ?? "", @"\[url=([^\]]*)\]");
		return m.Success ? m.Groups[1].Value : null;
	}
}

public class UIButtonColor : MonoBehaviour
{
	public enum State { Normal, Hover, Pressed, Disabled }

	public State state = State.Normal;

	public void SetState (State state, bool instant) { this.state = state; }
}

public class UIButton : UIButtonColor
{
	public System.Action onClick;	// the scene's hook (NGUI's On Click list)
	bool mDisabled;

	public bool isEnabled
	{
		get { return !mDisabled; }
		set
		{
			mDisabled = !value;
			Collider c = GetComponent<Collider>();
			if (c != null) c.enabled = value;
			SetState(value ? State.Normal : State.Disabled, true);
		}
	}

	void OnClick () { if (isEnabled && onClick != null) onClick(); }
}

public class UIToggle : MonoBehaviour
{
	static List<UIToggle> list = new List<UIToggle>();

	public int group;	// toggles of one non-zero group are radio buttons
	public bool optionCanBeNone;
	public System.Action onChange;	// the scene's hook (NGUI's On Value Change list)
	bool mValue;

	public bool value
	{
		get { return mValue; }
		set
		{
			if (mValue == value) return;
			mValue = value;
			if (value && group != 0)
				foreach (UIToggle t in list.ToArray())
					if (t != this && t.group == group) t.value = false;
			if (onChange != null) onChange();
		}
	}

	void OnEnable () { list.Add(this); }
	void OnDisable () { list.Remove(this); }

	void OnClick ()
	{
		if (group != 0 && mValue && !optionCanBeNone) return;
		value = !value;
	}
}

public class UIInput : MonoBehaviour
{
	public string value = "";
}

public class UITexture : MonoBehaviour
{
	public Texture mainTexture;
	public Material material;
	public int width = 100;
	public int height = 100;

	public void SetDimensions (int w, int h) { width = w; height = h; }
}

public class UILocalize : MonoBehaviour
{
	public string key = "";
	bool mStarted;

	void OnEnable () { if (mStarted) OnLocalize(); }
	void Start () { mStarted = true; OnLocalize(); }

	void OnLocalize ()
	{
		UILabel lbl = GetComponent<UILabel>();
		if (lbl != null && !string.IsNullOrEmpty(key)) lbl.text = eltero.Language.Get(key);
	}
}

public class UIScrollView : MonoBehaviour
{
	Vector3 mStart;
	bool mHasStart;

	void Awake () { mStart = transform.localPosition; mHasStart = true; }

	public void ResetPosition ()
	{
		if (!mHasStart) Awake();
		transform.localPosition = mStart;
	}

	// Host: a drag of the content by delta (what a finger on the view does).
	public void MoveRelative (Vector3 delta) { transform.localPosition += delta; }
}

public class UIDragScrollView : MonoBehaviour
{
	public UIScrollView scrollView;
}
