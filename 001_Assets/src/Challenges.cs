/*
 * Loads challenges from the "challenges" JSON resource into a track list and a scan list, then
 * checks race results and car scans against them as the game reports those events. Challenges
 * become available in ID order, up to the count that GoopManager.active_challenges reports. A
 * completed challenge is recorded in Progress and pays its coin reward. It is also kept as the
 * last completed challenge until a caller resets it. When the completed count reaches the number
 * of entries loaded, the final prize car is unlocked, or coins are paid instead if the player
 * already owns it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using eltero;

public class Challenges : MonoSingleton<Challenges>
{
	private List<TrackChallenge> trackChallenges;
	private List<ScanChallenge> scanChallenges;
	
	private Challenge lastCompletedChallenge = null;
	
	/// <summary>
	/// Number of entries in the JSON array. Entries whose type the switch skips are still counted
	/// here, and Completed compares this against the number of completed challenges.
	/// </summary>
	private int totalCount;
	
	private string finalCarID;
	private int rewardCoinsIfAlreadyOwnedFinalCar;
	private bool unlockedFinalCar = false;
	
	/// <summary>
	/// Maps a car ID to its QR code string. It is filled only by RefreshRedirectQRCodesFromGoop.
	/// </summary>
	private Dictionary<string, string> welmelorCarQrCodes = new Dictionary<string, string>();
	
	public Challenges()
	{
		trackChallenges = new List<TrackChallenge>();
		scanChallenges = new List<ScanChallenge>();
		
		LoadChallenges();
	}
	
	private void LoadChallenges()
	{
		var asset = (TextAsset)Resources.Load("challenges");
        string data = asset.text;
        Hashtable jsonData = MiniJSON.jsonDecode(data) as Hashtable;

        finalCarID = jsonData["final_prize_car_id"] as string;
        rewardCoinsIfAlreadyOwnedFinalCar = System.Convert.ToInt32(jsonData["reward_coins_if_already_owned_final_car"]);
        
        ArrayList jsonChallenges = jsonData["challenges"] as ArrayList;
        totalCount = jsonChallenges.Count;

        // IDs are 1-based positions in the array, so the entry at index 2 gets ID 3. IsActive and
        // the early breaks in TrackEnded and CarScanned rely on each list being in ascending ID
        // order.
        for (int id = 1; id <= totalCount; id++)
        {
            Hashtable jsonChallenge = jsonChallenges[id - 1] as Hashtable;

            int reward = System.Convert.ToInt32(jsonChallenge["reward"]);
			string title1 = jsonChallenge["title1"] as string;
            string title2 = jsonChallenge["title2"] as string;
            string type = jsonChallenge["type"] as string;

            // An unknown type is dropped without error, leaving its ID unused.
            switch (type)
            {
                case "first_place":
                {
					string trackName = jsonChallenge["track_name"] as string;
					trackChallenges.Add(new FirstPlaceChallenge(id, trackName, reward, title1, title2));
                    break;
                }

                case "time":
                {
					string trackName = jsonChallenge["track_name"] as string;
					double timeToComplete = System.Convert.ToDouble(jsonChallenge["time_to_complete"]);
                    trackChallenges.Add(new TimeChallenge(id, trackName, timeToComplete, reward, title1, title2));
                    break;
                }

                case "scan":
                {
                    int totalToScan = System.Convert.ToInt32(jsonChallenge["cars"]);
                    scanChallenges.Add(new ScanChallenge(id, totalToScan, reward, title1, title2));
                    break;
                }
            }
        }
	}
	
	public void TrackEnded(string name, int position, double time)
	{
		foreach (TrackChallenge challenge in trackChallenges)
		{
            // if we have hit the first locked challenge, halt checking any more
			if(!IsActive(challenge)) {
				break;
			}
			
			// One race result can complete several track challenges in the same call, for example
			// both a first-place and a time challenge on the same track.
			if (!Progress.is_challenge_completed(challenge.ID))
			{
				bool completed = challenge.TrackEnded(name, position, time);
			    if (completed)
				{
			        Completed(challenge);
			    }
			}
		}
	}
	
	public void CarScanned()
	{
		// Only the first active, uncompleted scan challenge receives the scan, because of the
		// break after it. The shared counter goes up once per call. It is reset when that
		// challenge completes, so the next scan challenge starts from zero. With a target of 3,
		// the third call completes it.
		foreach (ScanChallenge challenge in scanChallenges)
		{
            // if we have hit the first locked challenge, halt checking any more
			if(!IsActive(challenge)) {
				break;
			}
			if (!Progress.is_challenge_completed(challenge.ID))
			{
                Progress.car_for_challenge_scanned();
                bool completed = challenge.CarScanned();
                if (completed)
				{
					Progress.reset_scanned_cars_for_challenges();
					Completed(challenge);
				}
                break;
            }
		}
	}

    /// <summary>
    /// Returns the target for a completed challenge and the live shared counter for the first
    /// uncompleted one. It returns 0 for a later uncompleted one, because the loop stops at the
    /// earlier open challenge. With scan challenges 5 and 8 both open, asking for 8 gives 0, and an
    /// unknown ID also gives 0.
    /// </summary>
    public int CarsScannedSoFarForChallenge(int id)
    {
        foreach (ScanChallenge challenge in scanChallenges)
        {
            if (challenge.ID == id)
            {
                if (Progress.is_challenge_completed(id))
                {
                    return challenge.TotalCarsToScan;
                }
                else
                {
                    return Progress.scanned_cars_for_challenges();
                }
            }
            else if (!Progress.is_challenge_completed(challenge.ID))
            {
                return 0;
            }
        }

        return 0;
    }
	
	/// <summary>
	/// This is the number of active challenges reported by GoopManager, not the number loaded.
	/// </summary>
	public int Count
	{
		get
		{
			return GoopManager.instance.active_challenges();
		}
	}
	
	/// <summary>
	/// Does a linear search over both lists and returns null when no challenge has the ID.
	/// </summary>
	public Challenge Get(int id)
	{
		List<Challenge> challenges = new List<Challenge>();
		
		foreach (TrackChallenge track_challenge in trackChallenges)
		{
			challenges.Add(track_challenge);
		}
		
		foreach (ScanChallenge scan_challenge in scanChallenges)
		{
			challenges.Add(scan_challenge);
		}
		
		foreach (Challenge challenge in challenges)
		{
			if (challenge.ID == id)
			{
				return challenge;
			}
		}
		
		return null;
	}

	public List<int> Completions()
	{
		List<int> result = new List<int>();
		ArrayList completions = Progress.completed_challenges();

		foreach (object completion in completions)
		{
			// Progress returns untyped entries, so each one is converted to int.
			result.Add(System.Convert.ToInt32(completion));
		}

		return result;
	}
	
	public Challenge LastCompletedChallenge
	{
		get
		{
			return lastCompletedChallenge;
		}
	}
	
	public void ResetLastCompletedChallenge()
	{
		lastCompletedChallenge = null;
	}
	
	public string FinalCarID
	{
		get
		{
			return finalCarID;
		}
	}
	
	public bool UnlockedFinalCar
	{
		get
		{
			return unlockedFinalCar;
		}
	}
	
	public void ResetUnlockedFinalCarFlag()
	{
		unlockedFinalCar = false;
	}
	
	public void Clear()
	{
		lastCompletedChallenge = null;
	}
	
	public void RefreshRedirectQRCodesFromGoop() {
		

        if (GoopManager.instance.are_title_settings_available) {
            // Look for the redirect QR code information in the title settings.
            string str = GoopManager.instance.get_title_setting_str("welmelor_info", string.Empty);
            if (!string.IsNullOrEmpty(str)) {
                // Parse the data:
                try {
                    var data = (Hashtable) MiniJSON.jsonDecode(str);
                    var qrcodes = (ArrayList) data["redirect_qr_codes"];
					
					// The map is cleared only after the setting has parsed. If an element in the
					// loop throws, for example a duplicate car ID passed to Add, the catch logs a
					// warning and the map keeps only the entries added before it.
					welmelorCarQrCodes.Clear();
					
					foreach (string qrCode in qrcodes) {
						string carId = CarResourceManager.find_qr_code(qrCode);
						if (!string.IsNullOrEmpty(carId)) {
							welmelorCarQrCodes.Add(carId, qrCode);
						}
						else {
							Debug.LogWarning("Challenges: couldn't not find car for qr code: " + qrCode);
						}
					}
                } catch (System.Exception e) {
                    // Something about the format of the received string was bad.
                    Debug.LogWarning("Could not decode WELMELOR QR Codes: " + e);
                }
            }
        }
    }
	
	public bool HasWELMELORQrCode(string carId) {
		return welmelorCarQrCodes.ContainsKey(carId);
	}
	
	public string GetWELMELORQrCode(string carId) {
		return (welmelorCarQrCodes.ContainsKey(carId) ? welmelorCarQrCodes[carId] : null);
	}
	
	/// <summary>
	/// The guard repeats the active and not-completed checks, so a challenge ID pays its reward at
	/// most once.
	/// </summary>
	private void Completed(Challenge challenge)
	{
		if(IsActive(challenge) && !Progress.is_challenge_completed(challenge.ID)){
			Progress.completed_challenge(challenge.ID);
		
			lastCompletedChallenge = challenge;
		
			GiveCoins(challenge.Reward);

			// With 10 entries loaded, completing the tenth challenge triggers the final prize, as
			// long as a final car ID is configured.
			if (Progress.completed_challenges().Count == totalCount && !string.IsNullOrEmpty(FinalCarID))
			{
				//Completed all challenges. As a reward the final car will be unlocked
			
				Progress.CarState state = Progress.car_state(FinalCarID);
		
				// The car counts as owned if it is either unlocked or scanned.
				bool alreadyUnlocked = state.unlocked || state.scanned;
				
				if (alreadyUnlocked)
				{
					GiveCoins(rewardCoinsIfAlreadyOwnedFinalCar);
				}
				else
				{
					//Send goop event with final car unlocked as reward for completing challenges
					UnlockCarAsReward(FinalCarID);
					unlockedFinalCar = true;
				}
			}
		}
	}
	
	/// <summary>
	/// Reads the player state, adds the coins and writes the state back. Coins go into Progress,
	/// not into a field of this class.
	/// </summary>
	private void GiveCoins(int coins)
	{
		Progress.PlayerState state = Progress.player_state();

        state.coins += coins;
	
		Progress.set_player_state(state);
	}
	
	/// <summary>
	/// Sends an unlock event flagged as rewarded, not scanned, entered or purchased, then marks the
	/// car unlocked in Progress.
	/// </summary>
	private void UnlockCarAsReward(string carID)
	{
		GoopManager.VehicleUnlockEvent evt;

		evt = new GoopManager.VehicleUnlockEvent();
		evt.vehicle_id           = carID;
		evt.vehicle_scanned      = "0";
		evt.vehicle_code_entry   = "0";
		evt.vehicle_rewarded     = "1";
		evt.vehicle_purchased    = "0";
		evt.input_error          = string.Empty;
		evt.input_time           = 0;

		GoopManager.instance.send_vehicle_unlock(evt);
		
		Progress.CarState state = Progress.car_state(carID);
		state.unlocked = true;
		Progress.set_car_state(carID, state);
	}
	
	/// <summary>
	/// If active_challenges returns 4, only IDs 1 to 4 are active.
	/// </summary>
	private bool IsActive(Challenge challenge)
	{
		return challenge.ID <= GoopManager.instance.active_challenges();
	}
	
	/// <summary>
	/// Holds the data shared by every challenge kind: ID, coin reward and two title strings.
	/// </summary>
	public class Challenge
	{
		private int id;
		private int reward;
		private string title1;
		private string title2;
	
		public Challenge(
		    int id,
		    int reward,
			string title1,
			string title2)
		{
			this.id = id;
			this.reward = reward;
			this.title1 = title1;
			this.title2 = title2;
		}
	
		public int ID
		{
			get
			{
				return id;
			}
		}
	
		public int Reward
		{
			get
			{
				return reward;
			}
		}
		
		public string Title1
		{
			get
			{
				return title1;
			}
		}
		
		public string Title2
		{
			get
			{
				return title2;
			}
		}
	}

	/// <summary>
	/// Adds the track name that subclasses match against the name of the finished race.
	/// </summary>
	public abstract class TrackChallenge : Challenge
	{
		private string name;
	
		public TrackChallenge(
		    int id,
		    string name,
		    int reward,
			string title1,
			string title2) : base(id, reward, title1, title2)
		{
			this.name = name;
		}

		public abstract bool TrackEnded(string name, int position, double time);

		public string Name
		{
			get
			{
				return name;
			}
		}
	}
	
	public class FirstPlaceChallenge : TrackChallenge
	{
		public FirstPlaceChallenge(
		    int id,
		    string name,
		    int reward,
			string title1,
			string title2) : base(id, name, reward, title1, title2) {}
		
		public override bool TrackEnded(string name, int position, double time)
		{
			// Completes only when the named track is finished in position 1. The time is ignored.
			return this.Name == name && position == 1;
		}
	}
	
	public class TimeChallenge : TrackChallenge
	{
		private double time;
	
		public TimeChallenge(
		    int id,
		    string name,
		    double time,
		    int reward,
			string title1,
			string title2) : base(id, name, reward, title1, title2)
		{
			this.time = time;
		}
		
		public override bool TrackEnded(string name, int position, double time)
		{
			// A time equal to the limit passes: with a limit of 60.0, a time of 60.0 completes the
			// challenge. The position is ignored.
			return this.Name == name && time <= this.time;
		}
		
		public double TotalTime
		{
			get
			{
				return time;
			}
		}
	}
	
	public class ScanChallenge : Challenge
	{
		private int totalToScan;
	
		public ScanChallenge(
		    int id,
		    int totalToScan,
		    int reward,
			string title1,
			string title2) : base(id, reward, title1, title2)
		{
			this.totalToScan = totalToScan;
		}
		
		/// <summary>
		/// Only reads the shared counter and does not increment it. Challenges.CarScanned
		/// increments the counter before calling this, so the current scan is included.
		/// </summary>
		public bool CarScanned()
		{
			return Progress.scanned_cars_for_challenges() >= totalToScan;
		}
		
		public int TotalCarsToScan
		{
			get
			{
				return totalToScan;
			}
		}
	}
}
