// Stands in for the Tealium SDK's members (the tree's Tealium.cs holds the rest of the class): each call is logged.
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public partial class Tealium
{
	public class Config
	{
		public Config SilenceLogs (bool silence) { return this; }
	}

	public static void Initialize (string account, string profile, string environment, Config config)
	{
		Debug.Log("Tealium: initialize " + account + "/" + profile + "/" + environment);
	}

	public static void Start () { Debug.Log("Tealium: start"); }
	public static void OnApplicationPause (bool paused) { Debug.Log("Tealium: pause " + paused); }

	public static void TrackEvent (string name, Dictionary<string, string> data)
	{
		Debug.Log("Tealium: event " + name + " " + JsonConvert.SerializeObject(data));
	}
}
