// Stands in for the LeanTween plug-in: tweens of a GameObject's scale, position or alpha, run in the frame loop.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only seven of LeanTween's ease types are here; the real enum has many more, such as easeOutQuad
/// and easeInOutSine.
/// </summary>
public enum LeanTweenType { linear, easeInQuad, easeOutCubic, easeInOutQuart, easeOutElastic, easeOutBounce, easeInBack }

public class LTDescr
{
	public int id;
	internal GameObject target;
	internal Func<Vector3> get;
	internal Action<Vector3> set;
	internal Vector3 from, to;
	internal float time, delay, passed;
	internal bool started, pingPong, done;
	internal LeanTweenType ease = LeanTweenType.linear;
	internal Action onComplete;

	public LTDescr setEase (LeanTweenType ease) { this.ease = ease; return this; }
	public LTDescr setDelay (float delay) { this.delay = delay; return this; }
	public LTDescr setLoopPingPong () { pingPong = true; return this; }
	public LTDescr setOnComplete (Action onComplete) { this.onComplete = onComplete; return this; }

	internal void Step (float dt)
	{
		if (target == null) { done = true; return; }
		if (delay > 0f) { delay -= dt; if (delay > 0f) return; dt = -delay; }
		if (!started) { from = get(); started = true; }	// the start value is read when the tween starts
		passed += dt;
		float t = time > 0f ? passed / time : 1f;
		if (pingPong) { t %= 2f; if (t > 1f) t = 2f - t; }
		else if (t >= 1f) { t = 1f; done = true; }
		set(from + (to - from) * Ease(ease, t));
		if (done && onComplete != null) onComplete();
	}

	static float Ease (LeanTweenType type, float t)
	{
		switch (type)
		{
			case LeanTweenType.easeInQuad: return t * t;
			case LeanTweenType.easeOutCubic: t -= 1f; return t * t * t + 1f;
			case LeanTweenType.easeInOutQuart: if (t < 0.5f) return 8f * t * t * t * t; t -= 1f; return 1f - 8f * t * t * t * t;
			case LeanTweenType.easeOutElastic:
				if (t <= 0f || t >= 1f) return t;
				return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t - 0.075f) * (2f * Mathf.PI) / 0.3f) + 1f;
			case LeanTweenType.easeOutBounce:
				if (t < 1f / 2.75f) return 7.5625f * t * t;
				if (t < 2f / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
				if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
				t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
			case LeanTweenType.easeInBack: return t * t * (2.70158f * t - 1.70158f);
			default: return t;
		}
	}
}

/// <summary>
/// Only a few of LeanTween's calls are here; the real class also has move, rotate, value and
/// others.
/// </summary>
public class LeanTween : MonoBehaviour
{
	static List<LTDescr> tweens = new List<LTDescr>();
	static int lastId;
	static LeanTween runner;

	public static LTDescr scale (GameObject go, Vector3 to, float time)
	{
		return Add(go, to, time, () => go.transform.localScale, v => go.transform.localScale = v);
	}

	public static LTDescr moveLocal (GameObject go, Vector3 to, float time)
	{
		return Add(go, to, time, () => go.transform.localPosition, v => go.transform.localPosition = v);
	}

	public static LTDescr moveX (GameObject go, float to, float time)
	{
		return Add(go, new Vector3(to, 0f, 0f), time, () => new Vector3(go.transform.position.x, 0f, 0f), v => {
			Vector3 p = go.transform.position; p.x = v.x; go.transform.position = p; });
	}

	// Turns the object by degrees about its own axis.
	public static LTDescr rotateAround (GameObject go, Vector3 axis, float degrees, float time)
	{
		Quaternion start = Quaternion.identity;
		return Add(go, new Vector3(degrees, 0f, 0f), time, () => { start = go.transform.localRotation; return Vector3.zero; },
			v => go.transform.localRotation = start * Quaternion.AngleAxis(v.x, axis));
	}

	// The alpha of the object's renderer's material colour.
	public static LTDescr alpha (GameObject go, float to, float time)
	{
		Material m = go.GetComponent<Renderer>().material;
		return Add(go, new Vector3(to, 0f, 0f), time, () => new Vector3(m.color.a, 0f, 0f), v => {
			Color c = m.color; c.a = v.x; m.color = c; });
	}

	public static void cancel (GameObject go, int id)
	{
		foreach (LTDescr d in tweens) if (d.target == go && d.id == id) d.done = true;
	}

	public static bool isTweening (GameObject go)
	{
		foreach (LTDescr d in tweens) if (d.target == go && !d.done) return true;
		return false;
	}

	static LTDescr Add (GameObject go, Vector3 to, float time, Func<Vector3> get, Action<Vector3> set)
	{
		if (runner == null)
		{
			GameObject o = new GameObject("~LeanTween");
			DontDestroyOnLoad(o);
			runner = o.AddComponent<LeanTween>();
		}
		LTDescr d = new LTDescr { id = ++lastId, target = go, to = to, time = time, get = get, set = set };
		tweens.Add(d);
		return d;
	}

	void Update ()
	{
		foreach (LTDescr d in tweens.ToArray()) if (!d.done) d.Step(Time.deltaTime);
		tweens.RemoveAll(d => d.done);
	}
}
