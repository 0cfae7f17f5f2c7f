/*
 * Sends game analytics events to Tealium and, when the mobile path applies, also to the Kontagent
 * binding; the web path routes them to UpsightWeb instead. Start reads the debug flag and
 * initializes the trackers, and OnApplicationPause forwards pause state and stops or restarts the
 * Kontagent session. The static Send*Event helpers map each game action onto CustomEvent's
 * positional fields n, st1–st3, v and l. CustomEvent builds a dictionary that omits empty fields
 * and fills "s" with the device identifier when none is given. Events sent before Start runs see
 * debug as false.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class TealiumManager: MonoBehaviour 
{
  /// <summary>
  /// Static so the static event methods can read it; it stays false until Start loads the "debug"
  /// root config.
  /// </summary>
  private static bool debug = false;

  void Start()
  {
    Config debugConfig = Config.GetRootConfig("debug");
    
    debug = debugConfig.GetBoolean("enabled");    
    
    if (IsMobile)
    {
      Config tealiumConfig = Config.GetRootConfig("tealium").GetPlatform();

      // SilenceLogs receives the inverse, so Tealium logs only when debug is enabled.
      Tealium.Config config = new Tealium.Config().SilenceLogs(!debug);
      
      Tealium.Initialize(tealiumConfig.GetString("account"), tealiumConfig.GetString("profile"), tealiumConfig.GetString("environment"), config);    
      
      Tealium.Start();
      
      if(CanCallKontagent)
      {
        if(debug)
        {
          KontagentBinding.enableDebug();
        }
        KontagentBinding.startSession(UpsightAPIKey, debug);
        // An empty dictionary is passed, so no custom device fields are supplied here.
        Dictionary<string, string> barebones = new Dictionary<string, string>();
        KontagentBinding.sendDeviceInformation(barebones);
      }
    }
    else if (IsWeb)
    {
      MonoSingleton<UpsightWeb>.Instance.DebugEnabled = debug;
      MonoSingleton<UpsightWeb>.Instance.Initialize(UpsightAPIKey, debug, HWConfig.external_language_pref);
    }
  }

  void OnApplicationPause(bool paused)
  {
    if (IsMobile)
    {
      Tealium.OnApplicationPause(paused);
      
      if(CanCallKontagent)
      {
        // Stopping on pause and starting again on resume with the same key ends the Kontagent
        // session while the app is in the background.
        if(paused)
        {
          KontagentBinding.stopSession();
        }
        else
        {
          KontagentBinding.startSession(UpsightAPIKey, debug);
        }
      }
    }
  }
  
  //--------------------------------------
  // SCAN
  public static void SendScanEvent(string car_id, string result, string method, string jthw_qr_code = null, bool is_S16_car = false)
  {
    // Each scan is sent twice, with and without the car id, so totals and per-car counts both
    // exist. For example, SendScanEvent("c1", "ok", "qr") sends n="ok", st1="qr", st2="scan",
    // st3="c1", then the same event without st3.
    CustomEvent(result, method, "scan", car_id);
    CustomEvent(result, method, "scan");
    if(!string.IsNullOrEmpty(jthw_qr_code))
    {
      // The QR code takes st3 and the car id moves to v.
      CustomEvent(result, method, "jthw_scan", jthw_qr_code, car_id);
      CustomEvent(result, method, "jthw_scan", jthw_qr_code);
    }
    if(is_S16_car)
    {
      CustomEvent(result, method, "s16_scan", car_id);
      CustomEvent(result, method, "s16_scan");
    }
  }
  
  //--------------------------------------
  // TUTORIAL
  public static void SendTutorialEvent(string step)
  {
    CustomEvent(step, "funnel", "first_time_user");
  }

  //--------------------------------------
  // RACE
  public static void SendRaceEvent(string environment, string track_id, string car_id, string stage, int place = 0)
  {
    if (stage == "start")
    {
      // Start events carry no place; other stages pass an empty v, which CustomEvent drops, and
      // put the place in l, so the default place of 0 yields l="0".
      CustomEvent(stage, environment, track_id, car_id);
    }
    else
    {
      CustomEvent(stage, environment, track_id, car_id, string.Empty, place.ToString());
    }
  }

  //--------------------------------------
  // UPGRADE
  public static void SendUpgradeEvent(string attribute, string car_id, int coins, int oldLevel)
  {
    // The car id is the event name; coins go to v and the previous level to l.
    CustomEvent(car_id, "upgrades", attribute, string.Empty, coins.ToString(), oldLevel.ToString());
  }

  //--------------------------------------
  // CAR PURCHASE
  public static void SendCarPurchaseEvent(string car_id, int coins)
  {
    CustomEvent("successful", "purchase", "car", car_id, coins.ToString());
  }

  //--------------------------------------
  // TRACK UNLOCK
  public static void SendTrackEvent(string environment, string track_id, string type)
  {
    CustomEvent(type, "track_unlock", environment, track_id);
  }
  
  //--------------------------------------
  // FAST FOUR
  public static void SendFastFourRaceEvent(string car_id, bool won_race)
  {
    // The same result name is sent per car and in aggregate, as with scans.
    string result = won_race ? "unlocked" : "lost_race";
    
    CustomEvent(result, "fast4_race", car_id);
    CustomEvent(result, "fast4_race");
  }

  //--------------------------------------
  // Main custom event call. Multiple entries have heirarchy equal to their position [0] = first, [1] = second, etc.
  public static void CustomEvent(
    string n
    , string st1 = "" // required
    , string st2 = "" 
    , string st3 = "" 
    , string v = "" 
    , string l = ""
    , string s = "" // should always be left blank to prevent spoofing
  )
  {
    if(debug)
    {
      Debug.Log("Tealium CustomEvent, n=" + n + ", st1=" + st1 + ", st2=" + st2 + ", st3=" + st3 + ", v=" + v + ", l=" + l + ", s=" + s);
    }

    // Assign the mutlti entries
    Dictionary<string, string> data = new Dictionary<string, string>();
    // The "s" key is always present; an empty s is replaced by the device identifier.
    data.Add("s", s == string.Empty ? UniqueId() : s);
    // Only fields equal to string.Empty are skipped, so the receiver sees just the levels that
    // were given.
    if(st1 != string.Empty) data.Add("st1", st1);
    if(st2 != string.Empty) data.Add("st2", st2);
    if(st3 != string.Empty) data.Add("st3", st3);
    if(v != string.Empty) 	data.Add("v"  , v  );
    if(l != string.Empty) 	data.Add("l"  , l  );
    
    if(IsMobile)
    {
      Tealium.TrackEvent(n, data);
      if(CanCallKontagent)
      {
        KontagentBinding.customEvent(n, data);
      }
    }
    else if(IsWeb)
    {
      MonoSingleton<UpsightWeb>.Instance.CustomEvent(n, data);
    }
  }
  

  //--------------------------------------
  // Generic Tag
  public static void Tag(string event_id, string event_category_id)
  {
    if(IsWeb)
    {
      Dictionary<string, string> data = new Dictionary<string, string>();
      data.Add("event_id", event_id);
      data.Add("event_category_id", event_category_id);
      // The dictionary is serialized to a JSON object and wrapped in a utag.link call that the
      // hosting page evaluates.
      string cmd = "utag.link(" + Newtonsoft.Json.JsonConvert.SerializeObject(data) + ");";
      Slog.Log("Tealium Tag Cmd: " + cmd);
      Application.ExternalEval(cmd);
    }
  }

  private static bool IsMobile
  {
    get { 
      return true;
    }
  }
  
  private static bool IsWeb
  {
    get { 
      return false;
    }
  }
  
  private static bool CanCallKontagent
  {
    get 
    { 
      // The editor is excluded because the Kontagent calls go through a native binding.
      return !Application.isEditor && IsMobile; 
    }
  }
  
  private static string UpsightAPIKey
  {
    get {
      // Read from config on every access, not cached.
      return Config.GetRootConfig("upsight").GetPlatform().GetString("api_key");
    }
  }
  
  private static string UniqueId()
  {
    return SystemInfo.deviceUniqueIdentifier;
  }
  
}
