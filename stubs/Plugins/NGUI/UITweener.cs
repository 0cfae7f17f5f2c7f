// Stands in for NGUI's UITweener and TweenScale: a value moved over `duration` each frame.
using UnityEngine;

public abstract class UITweener : MonoBehaviour
{
	public enum Style { Once, Loop, PingPong }

	public Style style = Style.Once;
	public float duration = 1f;
	float mFactor = 0f;
	float mDir = 1f;

	public void PlayForward () { mDir = 1f; enabled = true; }

	void Update ()
	{
		mFactor += mDir * (duration > 0f ? Time.deltaTime / duration : 1f);
		if (style == Style.Loop) { if (mFactor > 1f) mFactor -= Mathf.Floor(mFactor); }
		else if (style == Style.PingPong)
		{
			if (mFactor > 1f) { mFactor = 2f - mFactor; mDir = -1f; }
			else if (mFactor < 0f) { mFactor = -mFactor; mDir = 1f; }
		}
		else if (mFactor >= 1f || mFactor <= 0f) enabled = false;
		// The factor reaches OnUpdate as it is; NGUI first shapes it with the tween's method and
		// animation curve.
		OnUpdate(Mathf.Clamp01(mFactor));
	}

	protected abstract void OnUpdate (float factor);
}

public class TweenScale : UITweener
{
	public Vector3 from = Vector3.one;
	public Vector3 to = Vector3.one;

	public void SetStartToCurrentValue () { from = transform.localScale; }

	protected override void OnUpdate (float factor) { transform.localScale = from * (1f - factor) + to * factor; }
}
