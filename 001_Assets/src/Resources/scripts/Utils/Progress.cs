/*
 * Keeps the player's saved progress in static fields and converts it to and from a JSON string.
 * The stored data is per-car and per-track state keyed by id, achievements, challenges, coins and
 * assorted counters. The struct getters return copies, so callers change a copy and hand it back
 * through the matching setter. The setters call mark_time to stamp a change time and set the dirty
 * flag when a relevant field differs. flush writes the JSON to UserData under a fixed key, and
 * Initialize resets to the defaults before merging the saved string back in. Loading never
 * replaces state outright: merge_json folds each incoming section into the current one with
 * per-field rules that mostly keep the larger value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HTTP;
using eltero;

/// <summary>
/// This class holds all persistent data on the player's gameplay progress:
/// which cars and tracks are unlocked, stats for cars and tracks,
/// and player-related progress like currency.
/// This class is also responsible for making this information persistent
/// i.e. for serializing it to JSON string.
/// </summary>
public class Progress
{
    /// <summary>
    /// Race statistics kept per car and per track. Times are float seconds in memory and become
    /// whole milliseconds only when serialized.
    /// </summary>
    public struct Stats
    {
        public float total_race_time;
        public float fastest_race_time;
        public float slowest_race_time;
        public int total_races;
        public int num_wins_first;
        public int num_wins_second;
        public int num_wins_third;
        public int num_wins_fourth;
        public int max_stars;

        /// <summary>
        /// Merges another record field by field, mostly by keeping the larger value, so merging two
        /// copies of the same record does not double any count.
        /// </summary>
        public void merge(Stats rhs)
        {
            total_race_time = Math.Max(total_race_time, rhs.total_race_time);
            // A side with zero races has no meaningful fastest time, so the other side's value
            // wins outright. For example, this side has 0 races and rhs has 5 races with a fastest
            // time of 42.1, so the result is 42.1. When both sides have races, the smaller time is
            // kept.
            fastest_race_time = total_races == 0 ? rhs.fastest_race_time : rhs.total_races == 0 ? fastest_race_time : Math.Min(fastest_race_time, rhs.fastest_race_time);
            slowest_race_time = Math.Max(slowest_race_time, rhs.slowest_race_time);
            // This must run after the fastest_race_time line, which reads the old total_races.
            // Updating it first would make a zero-race left side look as if it had races.
            total_races = Math.Max(total_races, rhs.total_races);
            num_wins_first = Math.Max(num_wins_first, rhs.num_wins_first);
            num_wins_second = Math.Max(num_wins_second, rhs.num_wins_second);
            num_wins_third = Math.Max(num_wins_third, rhs.num_wins_third);
            num_wins_fourth = Math.Max(num_wins_fourth, rhs.num_wins_fourth);
            max_stars = Math.Max(max_stars, rhs.max_stars);
        }
    }

    /// <summary>
    /// Four attribute levels. The same struct holds a car's base levels, its upgrades and their
    /// combined total.
    /// </summary>
    public struct CarAttributes
    {
        public int speed;
        public int acceleration;
        public int steering;
        public int durability;

        public CarAttributes(int speed, int acceleration, int steering, int durability)
        {
            this.speed = speed;
            this.acceleration = acceleration;
            this.steering = steering;
            this.durability = durability;
        }

        public CarAttributes(CarResourceManager.CarAttributes attribs)
        {
            this.speed = attribs.speed;
            this.acceleration = attribs.acceleration;
            this.steering = attribs.steering;
            this.durability = attribs.durability;
        }

        /// <summary>
        /// All four values at zero means no base attributes have been assigned yet. The unlocked
        /// setter uses this to decide whether to roll random base values.
        /// </summary>
        public bool empty
        {
            get { return speed == 0 && acceleration == 0 && steering == 0 && durability == 0; }
        }

        /// <summary>
        /// Keeps the higher level of each attribute independently.
        /// </summary>
        public void merge(CarAttributes rhs)
        {
            speed = Math.Max(speed, rhs.speed);
            acceleration = Math.Max(acceleration, rhs.acceleration);
            steering = Math.Max(steering, rhs.steering);
            durability = Math.Max(durability, rhs.durability);
        }
    }

    /// <summary>
    /// One car's progress: the unlock and scan flags behind properties with side effects, the base
    /// and upgrade attributes, and race stats. Being a struct, any change to a copy from car_state
    /// must be stored back with set_car_state to take effect.
    /// </summary>
    public struct CarState
    {
        private bool unlocked_internal;

        public bool unlocked
        {
            get { return unlocked_internal; }
            set
            {
                // Acts only on a real change, so setting unlocked to true on an already unlocked
                // car does not roll new attributes.
                if (unlocked_internal != value)
                {
                    if (value == true)
                    {
                        // Random base attributes are rolled only when the base is still all zero.
                        // A car that was locked and then unlocked again keeps its earlier base.
                        if (attrib_base.empty == true)
                            attrib_base = new CarAttributes(CarResourceManager.gen_initial_random_attributes());

                        unlocked_internal = true;
                    }
                    else
                    {
                        // Locking a car also clears its scanned flag.
                        unlocked_internal = false;
                        scanned_internal = false;
                    }
                }
            }
        }

	private bool scanned_internal;

        public bool scanned
        {
            get { return scanned_internal; }
            set
            {
                // Setting scanned to true also unlocks the car, which can roll a base as above.
                // Setting it to false leaves the unlock untouched.
                if (value == true)
                    unlocked = true;
                scanned_internal = value;
            }

        }

        public CarAttributes attrib_base;
        public CarAttributes attrib_upgrades;
        public Stats stats;

        /// <summary>
        /// The effective level is base plus upgrades, plus 2 on each attribute when scanned. For
        /// example, a base of 3 with 1 upgrade on a scanned car gives 6.
        /// </summary>
        public CarAttributes attribs
        {
            get
            {
                int boost = scanned == true ? 2 : 0;

                return new CarAttributes(attrib_base.speed + attrib_upgrades.speed + boost,
                                         attrib_base.acceleration + attrib_upgrades.acceleration + boost,
                                         attrib_base.steering + attrib_upgrades.steering + boost,
                                         attrib_base.durability + attrib_upgrades.durability + boost);
            }
        }

	/// <summary>
	/// Adds the given values to the upgrades (never going below zero) and caps
	/// every resulting attribute at the maximum level of 9.
	/// </summary>
	/// <param name="to_add">Struct containing relative values to be added</param>
	/// <returns>False if any attribute had to be capped.</returns>
	public bool upgrade(CarAttributes to_add)
	{
		// Set when any attribute goes over the cap. It decides the return value.
		bool levelExceeded      = false;

		// Upgrade all attributes.
		attrib_upgrades.speed        = Math.Max(attrib_upgrades.speed        + to_add.speed       , 0);
		attrib_upgrades.acceleration = Math.Max(attrib_upgrades.acceleration + to_add.acceleration, 0);
		attrib_upgrades.steering     = Math.Max(attrib_upgrades.steering     + to_add.steering    , 0);
		attrib_upgrades.durability   = Math.Max(attrib_upgrades.durability   + to_add.durability  , 0);

		// Make a snapshot copy of upgrade values (required later to correct invalid values).
		CarAttributes   valid       = attrib_upgrades;
		// Read only after the upgrades are applied, so the check sees base plus upgrades plus any
		// scan boost.
		CarAttributes   attribs     = this.attribs;

		// The cap comes from CarResourceManager.car_attribute_max, not from a constant in this
		// struct.
		int maxLevel    = CarResourceManager.car_attribute_max;

		// The excess is taken off the upgrade value only. With a cap of 9, a base of 5, upgrades
		// of 3, scanned, and to_add.speed of 2, upgrades become 5 and the total becomes 12. The
		// excess of 3 then brings upgrades back to 2, the total lands at 9, and the method returns
		// false.
		if (attribs.speed        > maxLevel)
		{
			valid.speed         -= attribs.speed - maxLevel;
			levelExceeded        = true;
		}
		if (attribs.acceleration > maxLevel)
		{
			valid.acceleration  -= attribs.acceleration - maxLevel;
			levelExceeded        = true;
		}
		if (attribs.steering     > maxLevel)
		{
			valid.steering      -= attribs.steering - maxLevel;
			levelExceeded        = true;
		}
		if (attribs.durability   > maxLevel)
		{
			valid.durability    -= attribs.durability - maxLevel;
			levelExceeded        = true;
		}

		// Only the upgrades are corrected; attrib_base is never changed here.
		attrib_upgrades =   valid;

		// True when nothing had to be capped.
		return !levelExceeded;
	}

        public void merge(CarState rhs)
        {
            // The backing fields are ORed directly, skipping the setters. This means merging never
            // rolls random base attributes and never clears scanned.
            unlocked_internal = (unlocked_internal || rhs.unlocked_internal);
            scanned_internal = (scanned_internal || rhs.scanned_internal);
            stats.merge(rhs.stats);

            // Keep the base and upgrade attributes of whichever state has
            // the larger total attribute sum.
            CarAttributes lhsAttribs = this.attribs;
            // Both totals go through attribs, so the scan boost counts. The left side already
            // reflects the ORed scanned flag, while the right side uses its own flag.
            CarAttributes rhsAttribs = rhs.attribs;

            int lhsTotal    = (lhsAttribs.speed + lhsAttribs.acceleration + lhsAttribs.steering + lhsAttribs.durability);
            int rhsTotal    = (rhsAttribs.speed + rhsAttribs.acceleration + rhsAttribs.steering + rhsAttribs.durability);

            // Base and upgrades move as a pair from one side, never mixed per field. A tie keeps
            // this side. For example, totals of 20 against 22 take rhs's base and upgrades.
            if (rhsTotal > lhsTotal)
            {
                attrib_base     = rhs.attrib_base;
                attrib_upgrades = rhs.attrib_upgrades;
            }
        }
    }

    /// <summary>
    /// Unlock flag plus race stats for one track. A missing track reads back as locked with zeroed
    /// stats.
    /// </summary>
    public struct TrackState
    {
        public bool unlocked;
        public Stats stats;

        public void merge(TrackState rhs)
        {
            // An unlock on either side wins.
            unlocked = unlocked || rhs.unlocked;
            stats.merge(rhs.stats);
        }
    }

    /// <summary>
    /// Lifetime counters for the player. Each one is merged by keeping the larger value.
    /// </summary>
    public struct PlayerStats
    {
        public int coins_earned_through_racing;
        public int coins_purchased;
        public int coins_spent_on_upgrades;
        public int num_cars_scanned_qr;
        public int num_cars_scanned_manual;
        public int num_cars_unlocked_grinding;
        public int num_cars_added_to_wishlist_through_browsing;

        /// <summary>
        /// Holds the application time accumulated before this session, as read from saved data.
        /// </summary>
        public float previous_total_application_time;
        public float total_application_time
        {
            // Adds Unity's seconds since startup, so the value keeps growing during a session.
            // Serialization stores this sum, and loading puts it back into
            // previous_total_application_time, which carries it across launches.
            get { return previous_total_application_time + UnityEngine.Time.realtimeSinceStartup; }
        }

        public void merge(PlayerStats rhs)
        {
            coins_earned_through_racing = Math.Max(coins_earned_through_racing, rhs.coins_earned_through_racing);
            coins_purchased = Math.Max(coins_purchased, rhs.coins_purchased);
            coins_spent_on_upgrades = Math.Max(coins_spent_on_upgrades, rhs.coins_spent_on_upgrades);
            num_cars_scanned_qr = Math.Max(num_cars_scanned_qr, rhs.num_cars_scanned_qr);
            num_cars_scanned_manual = Math.Max(num_cars_scanned_manual, rhs.num_cars_scanned_manual);
            num_cars_unlocked_grinding = Math.Max(num_cars_unlocked_grinding, rhs.num_cars_unlocked_grinding);
            num_cars_added_to_wishlist_through_browsing = Math.Max(num_cars_added_to_wishlist_through_browsing, rhs.num_cars_added_to_wishlist_through_browsing);

            // Only the stored part is merged; the live session time is added later when read.
            previous_total_application_time = Math.Max(previous_total_application_time, rhs.previous_total_application_time);
        }
    }

    /// <summary>
    /// The coin balance is kept as two unsigned running totals, earned and spent, rather than as a
    /// single number.
    /// </summary>
    public struct PlayerState
    {
        public PlayerStats stats;

        /// <summary>
        /// Every path that writes these fields (the coins setter, merge and set_from_earned_spent)
        /// keeps coins_spent at or below coins_earned.
        /// </summary>
        private uint coins_spent;
        private uint coins_earned;

        public int coins
        {
            // The balance is the difference of the totals, cast to int.
            get { return (int)(coins_earned - coins_spent); }
            set
            {
                // Changing the balance moves one total instead of overwriting it. With earned at
                // 100 and spent at 30, the balance is 70. Setting 50 adds 20 to spent, so spent
                // becomes 50.
                uint mine = (coins_earned - coins_spent);
                // A negative request is treated as zero.
                uint others = (uint)Math.Max(value, 0);

                if (others < mine)
                {
                    coins_spent += mine - others;
                    // Keeps spent from passing earned.
                    coins_spent = Math.Min(coins_spent, coins_earned);
                }
                else if (others > mine)
                {
                    // Raising the balance grows the earned total. For example, at 100 earned, 30
                    // spent and a balance of 70, setting 120 makes earned 150.
                    coins_earned += others - mine;
                }
            }
        }

        public uint earned_coins
        {
            get { return coins_earned; }
        }

        public uint spent_coins
        {
            get { return coins_spent; }
        }

        /// <summary>
        /// Each total keeps its own maximum. For example, 100 earned and 40 spent merged with 120
        /// earned and 90 spent gives 120 and 90, a balance of 30.
        /// </summary>
        public void merge(PlayerState rhs)
        {
            coins_earned = Math.Max(coins_earned, rhs.coins_earned);

            coins_spent = Math.Max(coins_spent, rhs.coins_spent);

            // just some consistency check in case rhs doesn't honor that coins_spent <= coins_earned
            coins_spent = Math.Min(coins_spent, coins_earned);

            stats.merge(rhs.stats);
        }

        /// <summary>
        /// Loads both raw totals as stored, then clamps spent.
        /// </summary>
        public void set_from_earned_spent(uint earned, uint spent)
        {
            // preserve the invariant that spent <= earned at all time
            coins_earned = earned;
            coins_spent = spent;
            // For example, an earned total of 50 with a spent total of 80 becomes 50 and 50, a
            // balance of 0.
            coins_spent = Math.Min(coins_spent, coins_earned);
        }
    }

    /// <summary>
    /// Award stages in declared order. AuxillaryState.merge compares them with &gt;, so the order
    /// of the members matters.
    /// </summary>
    public enum MissionMadness
    {
        None = 0,
        Badge1,
        Badge2,
        Badge3,
        Badge4,
        Badge5,
        GoldenCar
    }

    public struct AuxillaryState
    {
            // Specific data that doesn't fit in any other category.

            // How many cars have been scanned since the off-road track unlock.
            public int cars_scanned_since_track_unlock_offroad;

            // Same as the _offroad counterpart, but for city.
            public int cars_scanned_since_track_unlock_city;

            // Same as the _offroad counterpart, but for raceway.
            public int cars_scanned_since_track_unlock_raceway;

            // Same as the _offroad counterpart, but for workshop.
            public int cars_scanned_since_track_unlock_workshop;

            // This tells what awards were collected.
            public MissionMadness mm_progress;

            // How many cars have been collected after the last MissionMadness award has been granted.
            public int cars_collected_since_mm_award_offroad;
            public int cars_collected_since_mm_award_city;
            public int cars_collected_since_mm_award_raceway;
            public int cars_collected_since_mm_award_workshop;

        /// <summary>
        /// Counters keep the larger value, and mm_progress keeps the later stage in the enum's
        /// order.
        /// </summary>
        public void merge(AuxillaryState rhs)
        {
            cars_scanned_since_track_unlock_offroad = Math.Max(cars_scanned_since_track_unlock_offroad, rhs.cars_scanned_since_track_unlock_offroad);
            cars_scanned_since_track_unlock_city = Math.Max(cars_scanned_since_track_unlock_city, rhs.cars_scanned_since_track_unlock_city);
            cars_scanned_since_track_unlock_raceway = Math.Max(cars_scanned_since_track_unlock_raceway, rhs.cars_scanned_since_track_unlock_raceway);
            cars_scanned_since_track_unlock_workshop = Math.Max(cars_scanned_since_track_unlock_workshop, rhs.cars_scanned_since_track_unlock_workshop);

            if (rhs.mm_progress > mm_progress)
                mm_progress = rhs.mm_progress;

            cars_collected_since_mm_award_offroad = Math.Max(cars_collected_since_mm_award_offroad, rhs.cars_collected_since_mm_award_offroad);
            cars_collected_since_mm_award_city = Math.Max(cars_collected_since_mm_award_city, rhs.cars_collected_since_mm_award_city);
            cars_collected_since_mm_award_raceway = Math.Max(cars_collected_since_mm_award_raceway, rhs.cars_collected_since_mm_award_raceway);
            cars_collected_since_mm_award_workshop = Math.Max(cars_collected_since_mm_award_workshop, rhs.cars_collected_since_mm_award_workshop);
        }
    }

    /// <summary>
    /// Challenge progress: a count of scanned cars and the ids of completed challenges as ints in
    /// an ArrayList. The list must be non-null before merge, completed_challenge or
    /// is_challenge_completed use it. reset, Initialize and deserialize_challenges_state each
    /// create one.
    /// </summary>
    public struct ChallengesState
    {
        public int scanned_cars;
        public ArrayList completed;

        public void merge(ChallengesState state2)
        {
            scanned_cars = Math.Max(scanned_cars, state2.scanned_cars);

            // Adds only the ids not already present, so the result is the union of both lists.
            foreach (int cid in state2.completed)
            {
                if (!completed.Contains(cid))
                    completed.Add(cid);
            }
            // Keeps the list in ascending order, as completed_challenge does.
            completed.Sort();
        }
    }

    /// <summary>
    /// Key under which flush stores the JSON and Initialize reads it back.
    /// </summary>
    private static readonly string PLAYER_PREFS_NAME = "eltero_hw_progress";

    
    /// <summary>
    /// All progress lives in static fields shared across the application.
    /// </summary>
    private static Dictionary<string, CarState> m_car_states = new Dictionary<string, CarState>();
    private static Dictionary<string, TrackState> m_track_states = new Dictionary<string, TrackState>();
    private static HashSet<string> m_achievements = new HashSet<string>();
    
    private static ChallengesState m_challenges;
    
    private static PlayerState m_player_state;
    private static AuxillaryState m_auxillary_state;

    private static bool m_tutorial_done = false;

    // This can be empty or hold a "Legacy" account username with a pending merge.
    private static string m_janrain_legacy_merge_username = string.Empty;

    /// <summary>
    /// m_timestamp is the Unix time of the last change stamped by mark_time, and loading keeps the
    /// later of the stored and current values. m_dirty is set by mark_time and cleared by flush and
    /// merge_json.
    /// </summary>
    private static uint m_timestamp = 0;
    private static bool m_dirty = false;

    /// <summary>
    /// Written into every JSON. merge_json reads car data differently when the stored version is 9.
    /// </summary>
    private static readonly int VERSION = 10;

    ////////////////
    // Public API //
    ////////////////

    public static List<string> cars_available()
    {
        // The dictionary count is only a capacity hint.
        List<string> states_list = new List<string>(m_car_states.Count);

        // Iterates the resource manager's list of car ids, so a stored id missing from that list
        // is never returned.
        for(int i=0; i < CarResourceManager.car_ids_not_excluded.Length; i++) {
            string car_id = CarResourceManager.car_ids_not_excluded [i];
            // Goes through car_state, so the golden car's synthetic default applies here too.
            CarState state = car_state (car_id);
            if (state.unlocked || state.scanned) {
                states_list.Add (car_id);
            }
        }
            
        return states_list;
    }

    public static CarState car_state(string car_id)
    {
        // When the golden car has no stored state, a synthetic one is built. It has every base
        // attribute at car_attribute_max_mission_madness, zero upgrades and unlocked false. It is
        // not added to the dictionary.
        if (car_id == CarResourceManager.mission_madness_golden_car_id)
        {
            if (m_car_states.ContainsKey(car_id))
                return m_car_states[car_id];

            CarState state = new CarState();
            int level = CarResourceManager.car_attribute_max_mission_madness;

            state.attrib_base      = new CarAttributes(level, level, level, level);
            state.attrib_upgrades  = new CarAttributes(0, 0, 0, 0);

            return state;
        }

        // Unknown ids yield a default state: locked, unscanned, with all attributes and stats
        // zero.
        return m_car_states.ContainsKey(car_id) ? m_car_states[car_id] : new CarState();
    }

    public static void set_car_state(string car_id, CarState state)
    {
        if (m_car_states.ContainsKey(car_id))
        {
            CarState old_state = m_car_states[car_id];
            // Only attributes and flags count as changes. A state that differs only in stats is
            // saved without a new timestamp or dirty flag.
            if (state.attrib_base.Equals(old_state.attrib_base) == false ||
                state.attrib_upgrades.Equals(old_state.attrib_upgrades) == false ||
                state.unlocked != old_state.unlocked ||
                state.scanned != old_state.scanned)
                mark_time();

            m_car_states[car_id] = state;
        }
        else
        {
            // A new key always marks the time.
            m_car_states.Add(car_id, state);
            mark_time();
        }
    }

    public static List<string> tracks_available()
    {
        List<string> states_list = new List<string>(m_track_states.Count);

        // The candidate ids come from TrackResourceManager, so a stored track missing from that
        // list is never returned.
        string[] track_ids = TrackResourceManager.track_ids();
        foreach (string track_id in track_ids)
        {
            TrackState state = track_state(track_id);
            if (state.unlocked)
                states_list.Add(track_id);
        }

        return states_list;
    }

    public static TrackState track_state(string track_id)
    {
        return m_track_states.ContainsKey(track_id) ? m_track_states[track_id] : new TrackState();
    }
    
    public static void set_track_state(string track_id, TrackState state)
    {
        if (m_track_states.ContainsKey(track_id))
        {
            TrackState old_state = m_track_states[track_id];
            // Only a change to unlocked marks the time; stats-only changes are stored silently.
            if (state.unlocked != old_state.unlocked)
                mark_time();

            m_track_states[track_id] = state;
        }
        else
        {
            m_track_states.Add(track_id, state);
            mark_time();
        }
    }
    
    public static PlayerState player_state()
    {
        return m_player_state;
    }

    public static void set_player_state(PlayerState state)
    {
        // Only a change in the coin balance is stamped. Stats-only changes are stored without
        // marking the time.
        if (state.coins != m_player_state.coins)
            mark_time();

        m_player_state = state;
    }
    
    public static bool tutorial_done()
    {
        return m_tutorial_done;
    }

    public static void set_tutorial_done()
    {
        // Does not call mark_time, so this alone neither sets the dirty flag nor changes the
        // timestamp.
        m_tutorial_done = true;
    }
    
    public static AuxillaryState auxillary_state()
    {
        return m_auxillary_state;
    }
    
    public static void set_auxillary_state(AuxillaryState state)
    {
        m_auxillary_state = state;
        // Marks the time on every call, even when the new state equals the old one.
        mark_time();
    }

    public static bool achievement_unlocked(string achievement_name)
    {
        return m_achievements.Contains(achievement_name);
    }

    public static void unlock_achievement(string achievement_name)
    {
        if (!m_achievements.Contains(achievement_name))
            mark_time();

        // HashSet.Add ignores duplicates, so unlocking twice keeps one entry and stamps only the
        // first time.
        m_achievements.Add(achievement_name);
    }

    public static string janrain_legacy_merge_username
    {
        get { return m_janrain_legacy_merge_username; }
        set
        {
            // Null is stored as an empty string, so assigning null or an empty string when the
            // value is already empty changes nothing and does not mark the time.
            string normalized = (value == null ? string.Empty : value);
            if (m_janrain_legacy_merge_username != normalized)
            {
                m_janrain_legacy_merge_username = normalized;
                mark_time();
            }
        }
    }

    public static uint timestamp
    {
        get { return m_timestamp; }
    }

    public static bool dirty
    {
        get { return m_dirty; }
        set { m_dirty = value; }
    }

    public static string serialize()
    {
        return serialize_json();
    }

    public static string flush()
    {
        // Writes the current JSON to UserData, clears the dirty flag and returns the same string.
        string data = serialize_json();
        UserData.SetString(PLAYER_PREFS_NAME, data);
        m_dirty = false;
        return data;
    }

    public static void merge_state_from_json(string json_str)
    {
        // With nothing saved, the current state is left as it is.
        if (string.IsNullOrEmpty(json_str))
            return;

        merge_json(json_str);
    }

    public static void reset(bool not_dirty = false)
    {
        // can be used to reset the default progress
        m_car_states.Clear();
        m_track_states.Clear();
        m_achievements.Clear();
        
        m_challenges = new ChallengesState();
        // A fresh ChallengesState has a null list, and the challenge methods call Contains on it,
        // so a list is created here.
        m_challenges.completed = new ArrayList();
        
        m_player_state = new PlayerState();
        m_auxillary_state = new AuxillaryState();
        m_tutorial_done = false;

        // Defaults go through the setters. On the freshly cleared dictionaries, each one is a new
        // key, and adding a new key calls mark_time.
        foreach (string track_id in default_unlocked_tracks) 
        {
            TrackState state = track_state (track_id);
            state.unlocked = true;
            set_track_state (track_id, state);
        }
        
        foreach (string car_id in default_owned_cars)
        {
            CarState state = car_state(car_id);
            state.unlocked = true;
            set_car_state(car_id, state);
        }
        
        // not_dirty only skips this final mark_time call.
        if (!not_dirty)
            mark_time();
    }

    /// <summary>
    /// Returns a new array on every call.
    /// </summary>
    public static string[] default_owned_cars { get {
        return new string[] {"BDD15", "BFD03", "BFD49", "BDD12"};
    } }
    
    public static string[] default_unlocked_tracks { get {
        return new string[] {"offroad_easy_001", "city_easy_001", "raceway_easy_001", "workshop_easy_001"};
    } }
    
    /// <summary>
    /// Returns the live list; edits made through it by a caller are not stamped with mark_time.
    /// </summary>
    public static ArrayList completed_challenges()
    {
        return m_challenges.completed;
    }
    
    public static int scanned_cars_for_challenges()
    {
        return m_challenges.scanned_cars;
    }

    public static void car_for_challenge_scanned()
    {
        // Each call counts one more car and marks the time.
        m_challenges.scanned_cars++;
        mark_time();
    }

    public static void completed_challenge(int id)
    {
        // Ignores an id that is already recorded, so repeated completion neither duplicates it nor
        // stamps the time.
        if (!m_challenges.completed.Contains(id))
        {
            m_challenges.completed.Add(id);
            // Sorting after each insert keeps the list ascending, matching the order merge
            // produces.
            m_challenges.completed.Sort();
            mark_time();
        }
    }
    
    public static bool is_challenge_completed(int id)
    {
        return m_challenges.completed.Contains(id);
    }
    
    public static void reset_scanned_cars_for_challenges()
    {
        // Resetting an already zero count does not mark the time.
        if (m_challenges.scanned_cars != 0)
        {
            m_challenges.scanned_cars = 0;
            mark_time();
        }
    }

    /////////////////////////////////////////////////
    // Private serialization and deserialization   //
    /////////////////////////////////////////////////

    private static float int_to_time(long milliseconds)
    {
        // Converts milliseconds to seconds; for example, 12345 becomes 12.345.
        return (float)(milliseconds / 1000.0);
    }

    private static long time_to_int(float seconds)
    {
        // The cast truncates toward zero, so 1.9999 seconds becomes 1999.
        return (long)(seconds * 1000.0);
    }

    /// <summary>
    /// The three times are stored as whole milliseconds and the counts as plain numbers.
    /// </summary>
    private static Hashtable serialize_stats(Stats stats)
    {
        Hashtable table = new Hashtable();
        table.Add("total_race_time", time_to_int(stats.total_race_time));
        table.Add("fastest_race_time", time_to_int(stats.fastest_race_time));
        table.Add("slowest_race_time", time_to_int(stats.slowest_race_time));
        table.Add("total_races", stats.total_races);
        table.Add("num_wins_first", stats.num_wins_first);
        table.Add("num_wins_second", stats.num_wins_second);
        table.Add("num_wins_third", stats.num_wins_third);
        table.Add("num_wins_fourth", stats.num_wins_fourth);
        table.Add("max_stars", stats.max_stars);
        return table;
    }

    private static Stats deserialize_stats(Hashtable tbl)
    {
        Stats stats;
        // Each value is unboxed as long and then narrowed, so every key must be present as a
        // decoded integer. A missing key yields null, and unboxing null throws.
        stats.total_race_time = int_to_time((long)tbl["total_race_time"]);
        stats.fastest_race_time = int_to_time((long)tbl["fastest_race_time"]);
        stats.slowest_race_time = int_to_time((long)tbl["slowest_race_time"]);
        stats.total_races = (int)(long)tbl["total_races"];
        stats.num_wins_first = (int)(long)tbl["num_wins_first"];
        stats.num_wins_second = (int)(long)tbl["num_wins_second"];
        stats.num_wins_third = (int)(long)tbl["num_wins_third"];
        stats.num_wins_fourth = (int)(long)tbl["num_wins_fourth"];
        stats.max_stars = (int)(long)tbl["max_stars"];
        return stats;
    }

    private static Hashtable serialize_car_attribs(CarAttributes car_attribs)
    {
        Hashtable table = new Hashtable();
        table.Add("speed", car_attribs.speed);
        table.Add("acceleration", car_attribs.acceleration);
        table.Add("steering", car_attribs.steering);
        table.Add("durability", car_attribs.durability);
        return table;
    }

    private static CarAttributes deserialize_car_attribs(Hashtable tbl)
    {
        CarAttributes car_attribs;
        car_attribs.speed = (int)(long)tbl["speed"];
        car_attribs.acceleration = (int)(long)tbl["acceleration"];
        car_attribs.steering = (int)(long)tbl["steering"];
        car_attribs.durability = (int)(long)tbl["durability"];
        return car_attribs;
    }

    private static CarAttributes deserialize_car_upgrades_v9(Hashtable tbl)
    {
        CarAttributes car_attribs;
        // Stored values are divided by 1000 with integer division, so 3000 and 3999 both give 3.
        car_attribs.speed = (int)(long)tbl["speed"] / 1000;
        car_attribs.acceleration = (int)(long)tbl["acceleration"] / 1000;
        car_attribs.steering = (int)(long)tbl["steering"] / 1000;
        car_attribs.durability = (int)(long)tbl["durability"] / 1000;
        return car_attribs;
    }

    private static Hashtable serialize_player_stats(PlayerStats stats)
    {
        Hashtable table = new Hashtable();
        table.Add("coins_earned_through_racing", stats.coins_earned_through_racing);
        table.Add("coins_purchased", stats.coins_purchased);
        table.Add("coins_spent_on_upgrades", stats.coins_spent_on_upgrades);
        // Stores the running total, including the current session's time.
        table.Add("total_application_time", time_to_int(stats.total_application_time));
        table.Add("num_cars_scanned_qr", stats.num_cars_scanned_qr);
        table.Add("num_cars_scanned_manual", stats.num_cars_scanned_manual);
        table.Add("num_cars_unlocked_grinding", stats.num_cars_unlocked_grinding);
        table.Add("num_cars_added_to_wishlist_through_browsing", stats.num_cars_added_to_wishlist_through_browsing);
        return table;
    }

    private static PlayerStats deserialize_player_stats(Hashtable tbl)
    {
        PlayerStats stats;
        stats.coins_earned_through_racing = (int)(long)tbl["coins_earned_through_racing"];
        stats.coins_purchased = (int)(long)tbl["coins_purchased"];
        stats.coins_spent_on_upgrades = (int)(long)tbl["coins_spent_on_upgrades"];
        // Read back as the previous total, which total_application_time then adds the new session
        // to.
        stats.previous_total_application_time = int_to_time((long)tbl["total_application_time"]);
        stats.num_cars_scanned_qr = (int)(long)tbl["num_cars_scanned_qr"];
        stats.num_cars_scanned_manual = (int)(long)tbl["num_cars_scanned_manual"];
        stats.num_cars_unlocked_grinding = (int)(long)tbl["num_cars_unlocked_grinding"];
        stats.num_cars_added_to_wishlist_through_browsing = (int)(long)tbl["num_cars_added_to_wishlist_through_browsing"];
        return stats;
    }

    private static Hashtable serialize_player_state(PlayerState state)
    {
        Hashtable table = new Hashtable();
        // Writes the balance as well as both totals. On load, deserialize_player_state prefers the
        // totals and uses coins only when either total is missing.
        table.Add("coins", state.coins);
        table.Add("coins_earned", state.earned_coins);
        table.Add("coins_spent", state.spent_coins);
        table.Add("stats", serialize_player_stats(state.stats));
        return table;
    }

    private static PlayerState deserialize_player_state(Hashtable tbl)
    {
        PlayerState state = new PlayerState();
        if (tbl.ContainsKey("coins_earned") == true && tbl.ContainsKey("coins_spent") == true)
        {
            state.set_from_earned_spent(
                (uint)(long)tbl["coins_earned"],
                (uint)(long)tbl["coins_spent"]);
        }
        else
        {
            // On a fresh state, the coins setter puts the whole balance into earned. For example,
            // coins of 250 gives earned 250 and spent 0, and a negative value gives 0.
            state.coins = (int)(long)tbl["coins"];
        }
        // The stats table is required; a missing key makes the cast yield null and the nested
        // reads fail.
        state.stats = deserialize_player_stats((Hashtable)tbl["stats"]);
        return state;
    }

    private static Hashtable serialize_car_state(CarState state)
    {
        Hashtable table = new Hashtable();
        table.Add("unlocked", state.unlocked);
        table.Add("scanned", state.scanned);
        table.Add("attrib_base", serialize_car_attribs(state.attrib_base));
        table.Add("attrib_upgrades", serialize_car_attribs(state.attrib_upgrades));
        table.Add("stats", serialize_stats(state.stats));
        return table;
    }

    private static CarState deserialize_car_state_v9(Hashtable tbl)
    {
        CarState state = new CarState();
        // On a fresh state the base is empty, so setting unlocked here rolls a random base. The
        // data for this version carries no base attributes of its own.
        state.unlocked = (bool)tbl["unlocked"];
        state.scanned = (bool)tbl["scanned"];
        // Upgrades for this version are read from the key "upgrades" and divided down by
        // deserialize_car_upgrades_v9.
        state.attrib_upgrades = deserialize_car_upgrades_v9((Hashtable)tbl["upgrades"]);
        state.stats = deserialize_stats((Hashtable)tbl["stats"]);

        if (state.unlocked)
        {
            // Unlocked cars have 2 taken off each upgrade, floored at zero and then capped by
            // upgrade. For example, upgrades of 3 become 1 and 1 becomes 0. The return value is
            // ignored.
            state.upgrade(new CarAttributes(-2, -2, -2, -2));
        }

        return state;
    }

    private static CarState deserialize_car_state(Hashtable tbl)
    {
        CarState state = new CarState();
        // The unlocked setter may roll a random base here, but the stored base assigned a few
        // lines later replaces it.
        state.unlocked = (bool)tbl["unlocked"];
        state.scanned = (bool)tbl["scanned"];
        state.attrib_base = deserialize_car_attribs((Hashtable)tbl["attrib_base"]);
        state.attrib_upgrades = deserialize_car_attribs((Hashtable)tbl["attrib_upgrades"]);
        state.stats = deserialize_stats((Hashtable)tbl["stats"]);
        return state;
    }

    private static Hashtable serialize_track_state(TrackState state)
    {
        Hashtable table = new Hashtable();
        table.Add("unlocked", state.unlocked);
        table.Add("stats", serialize_stats(state.stats));
        return table;
    }

    private static TrackState deserialize_track_state(Hashtable tbl)
    {
        TrackState state = new TrackState();
        state.unlocked = (bool)tbl["unlocked"];
        state.stats = deserialize_stats((Hashtable)tbl["stats"]);
        return state;
    }

    private static Hashtable serialize_aux_state(AuxillaryState state)
    {
        Hashtable tbl = new Hashtable();

        tbl.Add("cars_scanned_since_track_unlock_offroad", state.cars_scanned_since_track_unlock_offroad);
        tbl.Add("cars_scanned_since_track_unlock_city", state.cars_scanned_since_track_unlock_city);
        tbl.Add("cars_scanned_since_track_unlock_raceway", state.cars_scanned_since_track_unlock_raceway);
        tbl.Add("cars_scanned_since_track_unlock_workshop", state.cars_scanned_since_track_unlock_workshop);

        // The enum is stored as its integer value.
        tbl.Add("mm_progress", (int)state.mm_progress);
        tbl.Add("cars_collected_since_mm_award_offroad", state.cars_collected_since_mm_award_offroad);
        tbl.Add("cars_collected_since_mm_award_city", state.cars_collected_since_mm_award_city);
        tbl.Add("cars_collected_since_mm_award_raceway", state.cars_collected_since_mm_award_raceway);
        tbl.Add("cars_collected_since_mm_award_workshop", state.cars_collected_since_mm_award_workshop);

        return tbl;
    }

    private static AuxillaryState deserialize_aux_state(Hashtable tbl)
    {
        AuxillaryState state = new AuxillaryState();

        state.cars_scanned_since_track_unlock_offroad = (int)(long)tbl["cars_scanned_since_track_unlock_offroad"];
        state.cars_scanned_since_track_unlock_city = (int)(long)tbl["cars_scanned_since_track_unlock_city"];
        state.cars_scanned_since_track_unlock_raceway = (int)(long)tbl["cars_scanned_since_track_unlock_raceway"];
        state.cars_scanned_since_track_unlock_workshop = (int)(long)tbl["cars_scanned_since_track_unlock_workshop"];

        // The award fields are read only as a group. Without mm_progress, the stage stays None and
        // the counters stay zero.
        if (tbl.ContainsKey("mm_progress"))
        {
            state.mm_progress = (MissionMadness)(int)(long)tbl["mm_progress"];
            state.cars_collected_since_mm_award_offroad = (int)(long)tbl["cars_collected_since_mm_award_offroad"];
            state.cars_collected_since_mm_award_city = (int)(long)tbl["cars_collected_since_mm_award_city"];
            state.cars_collected_since_mm_award_raceway = (int)(long)tbl["cars_collected_since_mm_award_raceway"];
            state.cars_collected_since_mm_award_workshop = (int)(long)tbl["cars_collected_since_mm_award_workshop"];
        }

        return state;
    }

    private static Hashtable serialize_challenges_state(ChallengesState state)
    {
        Hashtable tbl = new Hashtable();

        tbl.Add("scanned_cars", state.scanned_cars);
        // Adds the live list itself, which is encoded when serialize_json runs.
        tbl.Add("completed", state.completed);

        return tbl;
    }
    
    private static ChallengesState deserialize_challenges_state(Hashtable tbl)
    {
        ChallengesState state = new ChallengesState();

        state.scanned_cars = (int)(long)tbl["scanned_cars"];
        
        state.completed = new ArrayList();
        
        ArrayList cpl = (ArrayList)tbl["completed"];
        // A null list leaves the completed list empty.
        if (cpl != null)
        {
            foreach (System.Object item in cpl)
            {
                // Decoded numbers arrive boxed as long. ArrayList.Contains uses Equals, and a
                // boxed long never equals a boxed int, so the ids are converted for later lookups
                // by int to match.
                state.completed.Add(Convert.ToInt32(item));
            }
        }

        return state;
    }

    private static string serialize_json()
    {
        Hashtable cars_table = new Hashtable();
        // Each car and track is written under its id, which becomes a key in the JSON object.
        foreach (string car_id in m_car_states.Keys)
            cars_table.Add(car_id, serialize_car_state(m_car_states[car_id]));

        Hashtable tracks_table = new Hashtable();
        foreach (string track_id in m_track_states.Keys)
            tracks_table.Add(track_id, serialize_track_state(m_track_states[track_id]));
        
        ArrayList achievs_list = new ArrayList();
        foreach (var a in m_achievements)
            achievs_list.Add(a);
       
        Hashtable player_table = serialize_player_state(m_player_state);
        Hashtable aux_table = serialize_aux_state(m_auxillary_state);
        Hashtable challenges_table = serialize_challenges_state(m_challenges);
        
        Hashtable total_table = new Hashtable();
        
        total_table.Add("cars", cars_table);
        total_table.Add("tracks", tracks_table);
        total_table.Add("achievements", achievs_list);
        total_table.Add("challenges", challenges_table);
        total_table.Add("player", player_table);
        // Stores the last change time, which merge_json compares against its own.
        total_table.Add("timestamp", m_timestamp);
        total_table.Add("version", VERSION);
        total_table.Add("tutorial_done", m_tutorial_done);
        total_table.Add("aux_state", aux_table);
        total_table.Add("janrain_legacy_merge_username", m_janrain_legacy_merge_username);

        // The whole table becomes one JSON string.
        string json_str = JsonSerializer.Encode(total_table);

        return json_str;
    }

    private static void merge_json(string json)
    {
        // The root must decode to an object table. Sections other than aux_state, challenges and
        // janrain_legacy_merge_username are required.
        Hashtable root_tbl = (Hashtable)JsonSerializer.Decode(json);

        // Read first because it chooses how car entries are decoded below.
        int version = (int)(long)root_tbl["version"];

        // Keeps the later of the stored and in-memory change times.
        m_timestamp = Math.Max((uint)(long)root_tbl["timestamp"], m_timestamp);
        // A completed tutorial on either side stays completed.
        m_tutorial_done = m_tutorial_done || (bool)root_tbl["tutorial_done"];

        m_player_state.merge(deserialize_player_state((Hashtable)root_tbl["player"]));

        // aux_state is optional; without it, the auxiliary state is left unchanged.
        if(root_tbl.ContainsKey("aux_state"))
            m_auxillary_state.merge(deserialize_aux_state((Hashtable)root_tbl["aux_state"]));

        Hashtable tracks_tbl = (Hashtable)root_tbl["tracks"];
        foreach (string track_id in tracks_tbl.Keys)
        {
            TrackState track_state = deserialize_track_state((Hashtable)tracks_tbl[track_id]);

            // Known tracks are merged field by field, and unknown ones are added as loaded.
            if (m_track_states.ContainsKey(track_id))
            {
                TrackState merged_state = m_track_states[track_id];
                merged_state.merge(track_state);
                m_track_states[track_id] = merged_state;
            }
            else
            {
                m_track_states.Add(track_id, track_state);
            }
        }

        Hashtable cars_tbl = (Hashtable)root_tbl["cars"];
        foreach (string car_id in cars_tbl.Keys)
        {
            // Data written as version 9 takes the older car layout; every other version uses the
            // current one.
            CarState car_state = (version == 9 ? deserialize_car_state_v9((Hashtable)cars_tbl[car_id]) :
                deserialize_car_state((Hashtable)cars_tbl[car_id]));

            // Known cars are merged with CarState.merge, and new ones are added as loaded.
            if (m_car_states.ContainsKey(car_id))
            {
                CarState merged_state = m_car_states[car_id];
                merged_state.merge(car_state);
                m_car_states[car_id] = merged_state;
            }
            else
            {
                m_car_states.Add(car_id, car_state);
            }
        }

        ArrayList achievements_list = (ArrayList)root_tbl["achievements"];
        // Adds each stored achievement, so the result is the union of both sets.
        foreach (string achiev in achievements_list)
            m_achievements.Add(achiev);
        
        if (root_tbl.ContainsKey("challenges"))
            m_challenges.merge(deserialize_challenges_state((Hashtable)root_tbl["challenges"]));
        
        // This value is overwritten by the stored one, not merged.
        if (root_tbl.ContainsKey("janrain_legacy_merge_username"))
            m_janrain_legacy_merge_username = (string)root_tbl["janrain_legacy_merge_username"];

        // Loading clears the dirty flag even though the merged state can differ from what was
        // stored.
        m_dirty = false;
    }

    private static void mark_time()
    {
        // Records the change time from Util.unix_timestamp and flags the state for saving.
        m_timestamp = Util.unix_timestamp();
        m_dirty = true;
    }

    public static void Initialize()
    {
        // Starts from the default cars and tracks, skipping only reset's final mark_time.
        reset(true);
        m_challenges.completed = new ArrayList(); // ensure a default list just in case
        // Merges whatever was saved under the key on top of the defaults; with nothing saved, the
        // defaults remain.
        merge_state_from_json(UserData.GetString(PLAYER_PREFS_NAME));
    }
}
