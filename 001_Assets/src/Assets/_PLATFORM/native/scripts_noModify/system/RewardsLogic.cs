/*
 * Turns gameplay events (scans, upgrades, purchases, collisions, race results) into achievements,
 * coin rewards, track unlocks, Mission Madness badge steps and Fast Four car unlocks, all
 * persisted through Progress. The static constructor loads per-achievement metadata once, and
 * set_achievement looks it up to credit coins and submit the achievement to GoopManager. Unlocks
 * push entries onto four static alert queues, which callers drain by checking the matching count
 * property before each dequeue. Progress state structs are fetched, changed and then written back
 * with the matching set_ call; every change in this file goes through that write-back.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class RewardsLogic
{
	/// <summary>
	/// Prefix used only by the two string builders at the bottom of the class.
	/// </summary>
	private static string pre_amble = "Game_Achievements_";
	
	/// <summary>
	/// Config data for one achievement, stored under the achievement's config sub-name.
	/// </summary>
	struct AchievementInfo
	{
		public string display_name;
		public string goop_id;
		public int coins;
	}
	
	/// <summary>
	/// Filled once by the static constructor. set_achievement indexes it directly, so every name
	/// passed there must exist in the config, or the lookup throws KeyNotFoundException.
	/// </summary>
	private static Dictionary<string,AchievementInfo> m_achievement_infos = new Dictionary<string, AchievementInfo>();

	/// <summary>
	/// Alert payload queued once for each achievement the first time it unlocks.
	/// </summary>
	public struct AchievementCoins 
	{
		public string display_name;
		public int coins;
	}

	// Used to track Mission Madness progress
	private static Queue<Progress.MissionMadness> m_mm_progress_queue = new Queue<Progress.MissionMadness>();
	// Used to track achievement coin amounts
	private static Queue<AchievementCoins> m_achievement_coins_queue = new Queue<AchievementCoins>();
	// Track unlock alerts
	private static Queue<string> m_track_unlock_queue = new Queue<string>();
	// Fast 4 car unlock
	private static Queue<string> m_ff_car_unlock = new Queue<string>();
	
	// Race tracking bit values
	private static int cars_hit_mask = 0;	// bits set from 0 to 3 corresponding to the NPC cars
	
	/// <summary>
	/// Runs once before any static member is first used. Dictionary.Add throws on a repeated
	/// sub-name, so achievement names in the config must be unique. Entries with an empty name or
	/// goop id are logged but still stored; an empty goop id later skips the GoopManager
	/// submission.
	/// </summary>
	static RewardsLogic()
	{
		Config achievement_config = Config.GetRootConfig("achievementsMgr");
		Config achievements = achievement_config.GetSubConfig("achievements");
		foreach (Config sub in achievements.GetSubConfigs("achievement"))
		{
			AchievementInfo info = new AchievementInfo();
			info.display_name = sub.GetString("displayName");
			info.coins = sub.GetInt("coins");
			// The goop id comes from the platform-specific section of the achievement's "goop"
			// subconfig.
			info.goop_id = sub.GetSubConfig("goop").GetPlatform().GetString("id");
			if(info.goop_id == string.Empty || info.display_name == string.Empty)
			{
				Debug.LogError("RewardsLogic: could not find goop id or name for achievement: " + sub.Name);
			}
			m_achievement_infos.Add(sub.Name, info);
		}
	}
	
	// --------------------------------------
	// MissionMadness API
	
	public static int mission_madness_alert_count
	{
		get { return m_mm_progress_queue.Count; }
	}
	
	/// <summary>
	/// Queue.Dequeue throws InvalidOperationException when the queue is empty, so check
	/// mission_madness_alert_count first; the same holds for the other three dequeue methods.
	/// </summary>
	public static Progress.MissionMadness deque_mission_madness_alert()
	{
		return m_mm_progress_queue.Dequeue();
	}
	
	// --------------------------------------
	// Achievment Coins API
	
	public static int achievement_coin_alert_count
	{
		get { return m_achievement_coins_queue.Count; }
	}
	
	public static AchievementCoins deque_achievement_coins_alert()
	{
		return m_achievement_coins_queue.Dequeue();
	}

	// --------------------------------------
	// Track Unlock API
	
	public static int track_unlock_alert_count
	{
		get { return m_track_unlock_queue.Count; }
	}
	
	public static string deque_track_unlock_alert()
	{
		return m_track_unlock_queue.Dequeue();
	}
	
	//---------------------------------------
	// FF Car Unlock API
	
	public static int ff_car_unlock_alert_count
	{
		get { return m_ff_car_unlock.Count; }
	}
	
	public static string deque_ff_car_unlock_alert()
	{
		return m_ff_car_unlock.Dequeue();
	}

	// --------------------------------------
	// Golden Car

	public static bool can_purchase_golden_car { 
		// Returns false at the first track with no first-place win, or the first non-excluded car
		// still locked. It returns true only if both loops finish, which includes the case where
		// both lists are empty.
		get {
			// Must have a 1st place on every track 
			foreach(string track_id in TrackResourceManager.track_ids())
			{
				Progress.TrackState tstate = Progress.track_state(track_id);
				if(tstate.stats.num_wins_first == 0)
				{
					return false;
				}
			}
			// All cars must be unlocked
			foreach(string car_id in CarResourceManager.car_ids_not_excluded)
			{
				Progress.CarState cstate = Progress.car_state(car_id);
				if(!cstate.unlocked)
				{
					return false;
				}
			}
			return true;
		}
	}

	// --------------------------------------
	// Achievements
	
	public static void car_upgraded(string car_id)
	{
	    Progress.CarAttributes attribs = Progress.car_state(car_id).attribs;
		// Only an upgrade that leaves all four attributes at car_attribute_max or above earns
		// fully_loaded. Any other upgrade earns upgraded, and a maxing upgrade does not also set
		// upgraded in the same call.
		if(attribs.speed >= CarResourceManager.car_attribute_max && attribs.acceleration >= CarResourceManager.car_attribute_max && attribs.steering >= CarResourceManager.car_attribute_max && attribs.durability >= CarResourceManager.car_attribute_max) // All attributes at 10 (internally 9)
		{
			set_achievement("fully_loaded");
		}
		else
		{
			set_achievement("upgraded");
		}
	}
	
	public static void started_new_race()
	{
		// Call at the start of every race so hits from the previous race do not count toward
		// crashed_out.
		cars_hit_mask = 0; // Reset hit cars
	}
	
	public static void hit_opponent_car(int car_index)
	{
		// Index 0 is the player's own bit, so the player cannot set it by hitting itself.
		if(car_index == 0)
		{
			return;
		}
		
		// The index is masked to 0–31 so the shift stays in range; for example, index 2 sets bit
		// value 4.
		cars_hit_mask |= (1 << (car_index & 31)); // Set the corresponding bit
		
		// Bits 1, 2 and 3 equal 14. Adding bit 0 afterwards makes the mask 15, so the equality
		// cannot hold again until started_new_race clears the mask.
		if(cars_hit_mask == ((1 << 1) | (1 << 2) | (1 << 3))) // Hit all three
		{
			set_achievement("crashed_out");

			// Set the player bit too so we are notified, but avoid the possibility of triggering continuously, by unlocking once
			cars_hit_mask |= (1 << 0);
		}
	}
	
	public static void car_used_ramp()
	{
		set_achievement("air_time");
	}
	
	public static void car_did_one_reverse_lap()
	{
		set_achievement("wrong_way");
	}
	
	public static void car_in_oil_and_skidding()
	{
		set_achievement("wipeout");
	}
	
	public static void car_scanned(string car_id)
	{
		// The four named ids each request a specific badge, which update_mm_progress grants only
		// if it is the next one in order. Any other car counts toward the per-series collection
		// counters instead.
		switch(car_id) {
		case "BFV67":
			update_mm_progress(Progress.MissionMadness.Badge2);
			break;
		case "CGN47":
			update_mm_progress(Progress.MissionMadness.Badge3);
			break;
		case "BFV68":
			update_mm_progress(Progress.MissionMadness.Badge4);
			break;
		case "BFV69":
			update_mm_progress(Progress.MissionMadness.Badge5);
			break;
		default:
			check_collectable_mm_car(car_id);
			break;
		}

		// Treasure-hunt cars get a per-car achievement whose name must exist in the config.
		if (CarResourceManager.properties(car_id).thunt) {
			string achievement_name = "hidden_treasure_"+car_id;
			set_achievement(achievement_name);
		}
		
		// Achievements: Locked On, Cool Collection, City/Race/Workshop/Offroad Scans
		CarResourceManager.VehicleSeries car_series = CarResourceManager.properties(car_id).vehicle_series;
		int total_scanned_in_this_set = 0;
		int total_scanned_in_this_series = 0;
		// Both totals include every available car whose stored state reads scanned, not just this
		// one.
		foreach(string other_car_id in Progress.cars_available())
		{
			if(Progress.car_state(other_car_id).scanned)
			{
				total_scanned_in_this_set++;
				if(CarResourceManager.properties(other_car_id).vehicle_series == car_series)
				{
					total_scanned_in_this_series++;
				}
			}
		}
		if(total_scanned_in_this_set == 1)
		{
			set_achievement("locked_on");
		}
		string achievement = null;
		// Milestones fire only on exact counts: going from 9 to 10 scanned cars sets
		// cool_collection_10, while 11 sets nothing. A repeated name only re-notifies
		// AchievementsMgr.
		switch(total_scanned_in_this_set)
		{
			case 1: 
				achievement = "cool_collection_1";
				break;
			case 10:
				achievement = "cool_collection_10";
				break;
			case 25:
				achievement = "cool_collection_25";
				break;
			case 50:
				achievement = "cool_collection_50";
				break;
			case 100:
				achievement = "cool_collection_100";
				break;
			case 200:
				achievement = "cool_collection_200";
				break;
		}
		if(achievement != null)
		{
			set_achievement(achievement);
		}
		
		// Series particular
		string series_preamble = string.Empty;
		// Each branch saves the incremented counter before calling check_for_scan_track_unlock.
		// unlock_track reloads the auxiliary state and writes back a reset counter, and a later
		// save of act_state here would overwrite that reset.
		Progress.AuxillaryState act_state = Progress.auxillary_state();
		switch(car_series)
		{
		case CarResourceManager.VehicleSeries.City:
			act_state.cars_scanned_since_track_unlock_city++;
			Progress.set_auxillary_state(act_state);
			check_for_scan_track_unlock(act_state.cars_scanned_since_track_unlock_city, TrackResourceManager.Environment.City);
			series_preamble = "city_scans_";
			break;
		case CarResourceManager.VehicleSeries.Race:
			act_state.cars_scanned_since_track_unlock_raceway++;
			Progress.set_auxillary_state(act_state);
			check_for_scan_track_unlock(act_state.cars_scanned_since_track_unlock_raceway, TrackResourceManager.Environment.Race);
			series_preamble = "raceway_scans_";
			break;
		case CarResourceManager.VehicleSeries.Offroad:
			act_state.cars_scanned_since_track_unlock_offroad++;
			Progress.set_auxillary_state(act_state);
			check_for_scan_track_unlock(act_state.cars_scanned_since_track_unlock_offroad, TrackResourceManager.Environment.OffRoad);
			series_preamble = "offroad_scans_";
			break;
		case CarResourceManager.VehicleSeries.Workshop:
			act_state.cars_scanned_since_track_unlock_workshop++;
			Progress.set_auxillary_state(act_state);
			check_for_scan_track_unlock(act_state.cars_scanned_since_track_unlock_workshop, TrackResourceManager.Environment.Workshop);
			series_preamble = "workshop_scans_";
			break;
		}
		string scan_achievement = null;
		// Series milestones use the same exact-count rule, at 1, 10 and 25 scans in this car's
		// series.
		switch(total_scanned_in_this_series)
		{
			case 1: 
				scan_achievement = series_preamble + "1";
				break;
			case 10:
				scan_achievement = series_preamble + "10";
				break;
			case 25:
				scan_achievement = series_preamble + "25";
				break;
		}
		if(scan_achievement != null)
		{
			set_achievement(scan_achievement);
		}
	}
	
	/// <summary>
	/// A purchased car counts toward its series' badge collection, the same as a scan of a car
	/// outside the four badge cars.
	/// </summary>
	public static void car_purchased(string car_id)
	{
		check_collectable_mm_car(car_id);
		set_achievement("brand_new");
	}
	
	/// <summary>
	/// Achievement checks read totals from Progress for every track, so they reflect whatever stats
	/// are stored when this is called.
	/// </summary>
	public static void race_completed(string track_id, string car_id, track.Config.Mode mode, int stars_earned, int coins_earned, int placement)
	{
		// Achievements: Finish Line, Not So Fast, Head to Head
		int total_races = 0;
		bool won_something = false;
		foreach(string other_track_id in TrackResourceManager.track_ids())
		{
			Progress.TrackState tstate = Progress.track_state(other_track_id);
			total_races += tstate.stats.total_races;
			// won_something becomes true when any track's num_wins_fourth is zero; not_so_fast is
			// set only when every track has a nonzero count.
			if(tstate.stats.num_wins_fourth == 0)
			{
				won_something = true;
			}
		}
		string achievement = null;
		// Exact-total rule again: finish_line_10 fires when the summed race count across all
		// tracks is exactly 10.
		switch(total_races)
		{
			case 1:
				achievement = "finish_line_1";
				break;
			case 10:
				achievement = "finish_line_10";
				break;
			case 50:
				achievement = "finish_line_50";
				break;
			case 100:
				achievement = "finish_line_100";
				break;
		}
		if(achievement != null)
		{
			set_achievement(achievement);
		}
		if(!won_something)
		{
			set_achievement("not_so_fast");
		}
		if(mode == track.Config.Mode.ghost)
		{
			set_achievement("head_to_head");
		}
		
		// Achievements: all tracks 3 stars
		if(stars_earned >= 3)
		{
			set_achievement("3_stars");
			TrackResourceManager.Environment env = TrackResourceManager.properties(track_id).environment;
			bool has_track_under_3_stars = false;
			foreach(string other_track_id in TrackResourceManager.track_ids(env))
			{
				Progress.TrackState tstate = Progress.track_state(other_track_id);
				if(tstate.stats.max_stars < 3)
				{
					has_track_under_3_stars = true;
					break;
				}
			}
			if(!has_track_under_3_stars)
			{
				string a = null;
				switch(env)
				{
					case TrackResourceManager.Environment.Race:
						a = "winners_circle_raceway";
						break;
					case TrackResourceManager.Environment.City:
						a = "winners_circle_city";
						break;
					case TrackResourceManager.Environment.Workshop:
						a = "winners_circle_workshop";
						break;
					case TrackResourceManager.Environment.OffRoad:
						a = "winners_circle_offroad";
						break;
				}
				
				if(a != null)
				{
					set_achievement(a);
				}
			}
		}
		
		// Track Unlocking on first in the event
		if(mode == track.Config.Mode.competition && placement == 1)
		{
			// The next track is found from track.Config.track, the currently configured track, not
			// from the track_id parameter; a null result means there is nothing further to unlock.
			string next_track = TrackResourceManager.next_environment_track_id(track.Config.track);
			if(next_track != null)
			{
				unlock_track(next_track);
			}
		}
		
		// Golden Car 1st Place
		if(car_id == "BFV67" || car_id == "CGN47" || car_id == "BFV68"  || car_id == "BFV69")
		{
			update_mm_progress(Progress.MissionMadness.GoldenCar);
		}

		// Fast 4 win
		if(track.Config.is_ff_challenge_mode)
		{
			// In Fast Four mode the prize is the first opponent car. It is unlocked and queued
			// only on a first place while it is still locked, and the analytics event is sent
			// whether the race was won or lost.
			bool won_race = (placement == 1);

			// Unlock car if won race
			string chosen_car_id = track.Config.opponent_cars[0];
			if(won_race)
			{
				Progress.CarState chosen_car_state = Progress.car_state(chosen_car_id);
				if(!chosen_car_state.unlocked)
				{
					chosen_car_state.unlocked = true;
					Progress.set_car_state(chosen_car_id, chosen_car_state);
					m_ff_car_unlock.Enqueue(chosen_car_id);
				}
			}

			TealiumManager.SendFastFourRaceEvent(chosen_car_id, won_race);
		}
	}
	
	/// <summary>
	/// Badge1 opens the Mission Madness chain; later badges each require the one before.
	/// </summary>
	public static void start_mission_madness()
	{
		update_mm_progress(Progress.MissionMadness.Badge1);
	}
	
	/// <summary>
	/// Resends crashed_out to GoopManager at most once per player name, tracked by a UserData key.
	/// The key is written even when the goop id is empty, so the check does not repeat for that
	/// name.
	/// </summary>
	public static void hack_fix_for_crashed_out_achievement()
	{
		if(Progress.achievement_unlocked("crashed_out") && GoopManager.instance.player_name != string.Empty)
		{
			string local_key = "RewardsLogic_Ach_crashed_out_fix-" + GoopManager.instance.player_name;
			if(!UserData.HasKey(local_key)) // only for the first time, to limit server side thanking messages.
			{
				AchievementInfo info = m_achievement_infos["crashed_out"];
				if(info.goop_id != string.Empty)
				{
					Slog.Log("RewardsLogic: fixing messed up crashed_out achievement by resending");
					GoopManager.instance.set_achievement(info.goop_id, null);
				}
				UserData.SetBoolean(local_key, true);
			}
		}
	}
	
	// --------------------------------------
	// Private stuff

	private static void check_collectable_mm_car(string car_id)
	{
		// Is this car collectable (i.e the player can get it)?
		if(CarResourceManager.properties(car_id).exclude)
		{
			return;
		}
		
		// Need to fill in the collectable cars for missions.
		Progress.AuxillaryState act_state = Progress.auxillary_state();
		// A series counter grows only while its badge mission is available, and reaching exactly 2
		// requests the badge. A granted badge resets all four counters; if the badge is not yet
		// next in order, the counter passes 2 and does not trigger again until a later reset.
		switch(CarResourceManager.properties(car_id).vehicle_series)
		{
		case CarResourceManager.VehicleSeries.City:
			if(MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge2))
			{
				act_state.cars_collected_since_mm_award_city++;
				Progress.set_auxillary_state(act_state);
				if(act_state.cars_collected_since_mm_award_city == 2)
				{
					update_mm_progress(Progress.MissionMadness.Badge2);
				}
			}
			break;
		case CarResourceManager.VehicleSeries.Offroad:
			if(MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge3))
			{
				act_state.cars_collected_since_mm_award_offroad++;
				Progress.set_auxillary_state(act_state);
				if(act_state.cars_collected_since_mm_award_offroad == 2)
				{
					update_mm_progress(Progress.MissionMadness.Badge3);
				}
			}
			break;
		case CarResourceManager.VehicleSeries.Race:
			if(MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge4))
			{
				act_state.cars_collected_since_mm_award_raceway++;
				Progress.set_auxillary_state(act_state);
				if(act_state.cars_collected_since_mm_award_raceway == 2)
				{
					update_mm_progress(Progress.MissionMadness.Badge4);
				}
			}
			break;
		case CarResourceManager.VehicleSeries.Workshop:
			if(MissionMadnessUtil.MissionIsAvailable(Progress.MissionMadness.Badge5))
			{
				act_state.cars_collected_since_mm_award_workshop++;
				Progress.set_auxillary_state(act_state);
				if(act_state.cars_collected_since_mm_award_workshop == 2)
				{
					update_mm_progress(Progress.MissionMadness.Badge5);
				}
			}
			break;
		}
	}
	
	private static void check_for_scan_track_unlock(int num_scans, TrackResourceManager.Environment track_env)
	{
		// Fires only when the counter equals exactly 3. It walks the environment's track sequence
		// from the Easy track numbered 1 and unlocks the first locked track, which resets the
		// counter to 0.
		if(num_scans == 3)
		{
			// Unlock a track 
			string next_track = TrackResourceManager.make_track_id(track_env, TrackResourceManager.Difficulty.Easy, 1);
			// The loop ends when a track is unlocked or the sequence returns null. If every track
			// is already unlocked, nothing happens and the counter keeps rising past 3.
			while(next_track != null)
			{
				if(!Progress.track_state(next_track).unlocked)
				{
					Slog.Log("RewardsLogic: unlocking next track in sequence: " + next_track);
					unlock_track(next_track);
					next_track = null;
				} else {
					next_track = TrackResourceManager.next_environment_track_id(next_track);
				}
			}
		}
	}
	
	private static void set_achievement(string name)
	{
		// Coins, the alert, the persisted unlock and the GoopManager submission happen only on the
		// first unlock of a name.
		if(!Progress.achievement_unlocked(name))
		{
			Debug.Log("RewardsLogic: unlocking " + name);
			AchievementInfo info = m_achievement_infos[name];
			Debug.Log("RewardsLogic: adding coins for achievement: " + info.coins);
			Progress.PlayerState ps = Progress.player_state();
			ps.coins += info.coins;
			Progress.set_player_state(ps);
			AchievementCoins ac = new AchievementCoins();
			ac.display_name = info.display_name;
			ac.coins = info.coins;
			m_achievement_coins_queue.Enqueue(ac);
			Progress.unlock_achievement(name);
			if(info.goop_id != string.Empty)
			{
				GoopManager.instance.set_achievement(info.goop_id, null);
			}
		}
		// Called on every request, including repeats of an already-unlocked achievement.
		AchievementsMgr.SetAchievementCompleted(name);
	}
	
	private static void unlock_track(string track_id)
	{
        Progress.TrackState tstate = Progress.track_state(track_id);
        // An already-unlocked track is left alone: no counter reset, alert, analytics event or
        // achievement check.
        if (!tstate.unlocked)
		{
            tstate.unlocked = true;
            // Saved before the check below, so the track just unlocked already counts as unlocked
            // when the environment is scanned.
            Progress.set_track_state(track_id, tstate);
            // Reset the scan guy
            Progress.AuxillaryState act_state = Progress.auxillary_state();
            TrackResourceManager.Properties props = TrackResourceManager.properties(track_id);
            switch(props.environment)
            {
                case TrackResourceManager.Environment.Race:
                    act_state.cars_scanned_since_track_unlock_raceway = 0;
                    break;
                case TrackResourceManager.Environment.OffRoad:
                    act_state.cars_scanned_since_track_unlock_offroad = 0;
                    break;
                case TrackResourceManager.Environment.City:
                    act_state.cars_scanned_since_track_unlock_city = 0;
                    break;
                case TrackResourceManager.Environment.Workshop:
                    act_state.cars_scanned_since_track_unlock_workshop = 0;
                    break;
            }
            Progress.set_auxillary_state(act_state);
            // Send alert event
            m_track_unlock_queue.Enqueue(track_id);
			Slog.Log("unlocked track: " + track_id);
			
			TealiumManager.SendTrackEvent(props.environment.ToString(), track_id, "unlocked");
			
			// Check if all tracks unlocked for the environment
			TrackResourceManager.Environment env = TrackResourceManager.properties(track_id).environment;
			// The all_*_tracks achievement for the environment is set only once no track in it
			// remains locked.
			bool has_locked_track = false;
			foreach(string other_track in TrackResourceManager.track_ids(env))
			{
				if(!Progress.track_state(other_track).unlocked)
				{
					has_locked_track = true;
					break;
				}
			}
			if(!has_locked_track)
			{
				string achievement_name = null;
				switch(env)
				{
					case TrackResourceManager.Environment.Race:
						achievement_name = "all_raceway_tracks";
						break;
					case TrackResourceManager.Environment.City:
						achievement_name = "all_city_tracks";
						break;
					case TrackResourceManager.Environment.Workshop:
						achievement_name = "all_workshop_tracks";
						break;
					case TrackResourceManager.Environment.OffRoad:
						achievement_name = "all_offroad_tracks";
						break;
				}
				if(achievement_name != null)
				{
					set_achievement(achievement_name);
				}
			}
		}
	}
	
    static void update_mm_progress(Progress.MissionMadness mm_progress)
    {
		// Advances only when the mission is available and mm_progress is exactly one step past the
		// stored value. For example, with Badge2 stored, Badge3 advances, while Badge2 again or
		// Badge4 does nothing.
		if(MissionMadnessUtil.MissionIsAvailable(mm_progress))
		{
	    	Progress.AuxillaryState act_state = Progress.auxillary_state();
	    	if((int)mm_progress == (int)act_state.mm_progress + 1) // Sanity check
	    	{
				act_state.mm_progress = mm_progress;
		        // Collection counters restart from zero for every series after each badge, so the
		        // next badge needs fresh collections.
		        act_state.cars_collected_since_mm_award_offroad = 0;
		        act_state.cars_collected_since_mm_award_city = 0;
		        act_state.cars_collected_since_mm_award_raceway = 0;
		        act_state.cars_collected_since_mm_award_workshop = 0;
				Progress.set_auxillary_state(act_state);

		        // Send active alert progress
		       	m_mm_progress_queue.Enqueue(mm_progress);
				
				// Awarding cars based on progress
				string car_id = null;
				switch(mm_progress)
				{
					case Progress.MissionMadness.Badge1:
						car_id = "X1878";
						break;
					case Progress.MissionMadness.Badge2:
						car_id = "BFV67";
						break;
					case Progress.MissionMadness.Badge3:
						car_id = "CGN47";
						break;
					case Progress.MissionMadness.Badge4:
						car_id = "BFV68";
						break;
					case Progress.MissionMadness.Badge5:
						car_id = "BFV69";
						break;
					case Progress.MissionMadness.GoldenCar:
						car_id = "CDF56";
						break;
				}
				if(car_id != null)
				{
					Progress.CarState cstate = Progress.car_state(car_id);
					// The award car is marked both unlocked and scanned, and saved only if either
					// flag was still false.
					if(!cstate.unlocked || !cstate.scanned)
					{
						cstate.unlocked = true;
						cstate.scanned = true;
						Progress.set_car_state(car_id, cstate);
						Slog.Log("Mission Madness (Achievements) Unlocking car: " + car_id);
					}
				}
				
				TealiumManager.Tag("Unlock: SWDN Mission " + mm_progress.ToString(), "Games");
				
				Slog.Log("Mission Madness (Achievements) Unlocked: " + mm_progress);
			}
		}
    }
	
	/// <summary>
	/// Both builders prefix pre_amble to a fixed tag plus the track id, for example pre_amble +
	/// "3_star_track_" + the id.
	/// </summary>
	private static string make_track_unlocked_string(string track_id)
	{
		return pre_amble + "track_unlocked_" + track_id;
	}
	
	private static string make_3_star_track_string(string track_id)
	{
		return pre_amble + "3_star_track_" + track_id;
	}
}
