/*
 * Holds process-wide race settings in static fields: the player's car and its four stats, the
 * mode, the track, the opponent list, ghost data and a challenge flag. Each set_for_* call first
 * runs reset_mode, which clears the track, opponents, ghost data and flag, and then fills in its
 * own values. So ghost_data must be assigned after set_for_ghost, or it is wiped.
 */
using UnityEngine;

namespace track
{
	public class Config
	{
		// Whether to load competition or ghost mode data.
		public enum Mode
		{
			competition, ghost
		};

		public static string player_car {
			get { return m_player_car; }
			set { m_player_car = value; }
		}

		public static int speed {
			get { return m_speed; }
		}

		public static int acceleration {
			get { return m_acceleration; }
		}

		public static int steering {
			get { return m_steering; }
		}

		public static int durability {
			get { return m_durability; }
		}

		public static Mode mode {
			get { return m_mode; }
		}

		public static string track {
			get { return m_track; }
		}

		public static string[] opponent_cars {
			get { return m_opponent_cars; }
		}

		public static string ghost_data {
			get { return m_ghost_data; }
			set { m_ghost_data = value; }
		}

		public static bool is_ff_challenge_mode {
			get { return m_is_ff_challenge_mode; }
		}

		public static void set_player_car(string car_id, int speed, int acceleration, int steering, int durability) {
			m_player_car = car_id;
			m_speed = speed;
			m_acceleration = acceleration;
			m_steering = steering;
			m_durability = durability;
		}

		public static void set_for_competition(string track, string[] opponent_cars) {
			reset_mode();
			m_mode = Mode.competition;
			m_track = track;
			// A null list makes TrackUtil.ChooseOpponents pick three opponents from the current
			// player car and track, so set_player_car should run before this.
			m_opponent_cars = opponent_cars == null ? TrackUtil.ChooseOpponents(3, player_car, track) : opponent_cars;
		}

		public static void set_for_competition(string track) {
			set_for_competition(track, null);
		}

		public static void set_for_ghost(string track) {
			reset_mode();
			m_mode = Mode.ghost;
			m_track = track;
		}

		public static void set_for_ff_challenge(string track, string ff_car) {
			reset_mode();
			m_mode = Mode.competition;
			m_track = track;
			// The challenge runs as a competition against exactly one opponent, the given car.
			m_opponent_cars = new []{ff_car};
			m_is_ff_challenge_mode = true;
		}

		private static string m_player_car;
		private static int m_speed, m_acceleration, m_steering, m_durability;

		private static Mode m_mode;

		private static string m_track;
		private static string[] m_opponent_cars;

		private static string m_ghost_data;
		private static bool m_is_ff_challenge_mode;

		static Config() {
			// The car is set first because choosing opponents reads player_car.
			set_player_car ("BFC47", 1, 1, 1, 1);
			string track = "city_easy_001";
			set_for_competition (track, TrackUtil.ChooseOpponents (3, player_car, track));
		}

		private static void reset_mode() {
			m_track = null;
			// An empty array rather than null, so ghost mode still yields a non-null opponent
			// list.
			m_opponent_cars = new string[0];
			m_ghost_data = null;
			m_is_ff_challenge_mode = false;
		}
	}
}
