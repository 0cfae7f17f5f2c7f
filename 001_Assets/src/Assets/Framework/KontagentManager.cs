/*
 * Ties analytics sessions to the app lifecycle: a session opens on Start and on resume, and stops
 * on pause and quit. The session id is read from the platform's config. Static helpers turn game
 * events into CustomEvent calls, which build the key/value map passed to the binding.
 */
using UnityEngine;
using System.Collections.Generic;
using Kontagent;

public class KontagentManager : MonoBehaviour {

	void Start () {
		StartSession();
		
		KontagentBinding.sendDeviceInformation(null);
	}
	
	private static string UniqueId() {
		return SystemInfo.deviceUniqueIdentifier;
	}
	
	private static void StartSession() {
		string kontagent_id = eltero.Config.GetRootConfig("kontagent").GetPlatform().GetString("id");
		KontagentBinding.startSession(kontagent_id, false);
	}
	
	public static void SendScanEvent(string car_id, string result, string method="qr_scanned") {
		// Each scan is sent twice, once with the car id in st3 and once without it.
		CustomEvent(result, method, "scan", car_id);
		CustomEvent(result, method, "scan");
	}
	
	public static void SendTutorialEvent(string step) {
		CustomEvent(step, "funnel", "first_time_user");
	}
	
	public static void SendRaceEvent(string environment, string track_id, string car_id, string stage, int place=0) {
		if(stage == "start") {
			CustomEvent(stage, environment, track_id, car_id);
		} else {
			// With v left empty, the place goes in the "l" field and no "v" key is sent.
			CustomEvent(stage, environment, track_id, car_id, "", place.ToString());
		}
	}
	
	public static void SendUpgradeEvent(string attribute, string car_id, int coins, int oldLevel) {
		// The car id is the event name; st3 is empty and so left out.
		CustomEvent(car_id, "upgrades", attribute, "", coins.ToString(), oldLevel.ToString());
	}
	
	public static void SendCarPurchaseEvent(string car_id, int coins) {
		CustomEvent("successful", "purchase", "car", car_id, coins.ToString());
	}
	
	public static void SendTrackEvent(string environment, string track_id, string type) {
		CustomEvent(type, "track_unlock", environment, track_id);
	}
	
	public static void CustomEvent(string n, string st1="", string st2="", string st3="", string v="", string l="", string s="") {
		Dictionary<string, string> kv = new Dictionary<string, string>();
		// An empty s falls back to the device identifier, so every event carries an "s" key.
		kv.Add("s", s == string.Empty ? UniqueId() : s);
		
		// Empty fields are left out of the map rather than sent blank.
		if(st1 != string.Empty) {
			kv.Add("st1", st1);
		}
		
		if(st2 != string.Empty) {
			kv.Add("st2", st2);
		}
		
		if(st3 != string.Empty) {
			kv.Add("st3", st3);
		}
		
		if(v != string.Empty) {
			kv.Add("v", v);
		}
		
		if(l != string.Empty) {
			kv.Add("l", l);
		}
		
		KontagentBinding.customEvent(n, kv);
	}
	#region Application
	private void OnApplicationPause(bool paused) {
		if(paused) {
			KontagentBinding.stopSession();		
		} else {
			StartSession();
		}
	}
	
	private void OnApplicationQuit() {
		KontagentBinding.stopSession();
	}
	
	#endregion
}
