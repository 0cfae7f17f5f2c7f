// Stands in for the Chartboost ads plug-in: records and logs what is asked, shows nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ChartBoost
{
	public static readonly List<string> calls = new List<string>();
	public static event Action didPauseClickForConfirmationEvent;	// a click on a shown ad; none is shown

	public static bool SupportedPlatform
	{
		get { return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer; }
	}

	public static bool Showing { get { return false; } }

	public static void didPassAgeGate (bool passed) { Record("didPassAgeGate " + passed); }
	public static void showMoreApps () { Record("showMoreApps"); }
	public static void cacheInterstitial () { Record("cacheInterstitial"); }
	public static void showInterstitial () { Record("showInterstitial"); }

	static void Record (string call)
	{
		calls.Add(call);
		Debug.Log("ChartBoost: " + call);
	}
}
