// Stands in for the Kontagent (Upsight) analytics plug-in: each call is logged.
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Kontagent { }

public class KontagentBinding
{
	public static void enableDebug () { Debug.Log("Kontagent: enableDebug"); }
	public static void startSession (string apiKey, bool debug) { Debug.Log("Kontagent: startSession " + apiKey); }
	public static void stopSession () { Debug.Log("Kontagent: stopSession"); }

	public static void sendDeviceInformation (Dictionary<string, string> info)
	{
		Debug.Log("Kontagent: sendDeviceInformation " + JsonConvert.SerializeObject(info));
	}

	public static void customEvent (string name, Dictionary<string, string> data)
	{
		Debug.Log("Kontagent: customEvent " + name + " " + JsonConvert.SerializeObject(data));
	}
}
