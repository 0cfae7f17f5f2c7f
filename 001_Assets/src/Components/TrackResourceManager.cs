/*
 * Catalogues the game's tracks. A fixed table of track ids is parsed into per-track properties the
 * first time the class is used. Those properties are then indexed into sorted arrays of all ids,
 * of ids per environment, and of ids per environment and difficulty. Callers look up properties
 * and icon sprites by id, step through the track order with next_environment_track_id, and build
 * ids or localized labels. make_track_id produces ids in the same environment_difficulty_sequence
 * form that props_from_name parses. The disabled warnings are 0168 and 0219, the unused-variable
 * warnings.
 */
#pragma warning disable 0168
#pragma warning disable 0219

using UnityEngine;
using System;
using System.Collections.Generic;
using eltero;

public class TrackResourceManager
{
	public enum Environment
	{
		Race = 0,
		OffRoad,
		City,
		Workshop
	}

    public enum Difficulty
	{
		Easy = 0,
		Medium,
		Hard,
        ExtraHard
    }

	public struct Properties
	{
		public Environment environment;
		public Difficulty difficulty;
		public int sequence;
		public float par_time;

		/// <summary>
		/// This is a display label, not the track id: the localized difficulty text, a dash, then
		/// the sequence. For example, Medium with sequence 2 gives the DIFF_MEDIUM text followed by
		/// "-2".
		/// </summary>
		public string name
		{
			get
			{
				return TrackResourceManager.difficulty_string(this.difficulty) + "-" + this.sequence;
			}
		}
	}

	/// <summary>
	/// Keyed by track id; its key set is the source of every index array below.
	/// </summary>
	private static Dictionary<string, Properties> m_properties;

	private static string[] m_all_ids;
	private static string[][] m_env_ids;
	/// <summary>
	/// Indexed by [(int)environment, (int)difficulty]. Each cell holds that pair's ids in ascending
	/// sequence order, and a cell with no tracks holds an empty array.
	/// </summary>
	private static string[,][] m_env_diff_ids;

	/// <summary>
	/// Has an entry for every known id, which stays null until set_icon_sprite stores a sprite.
	/// </summary>
	private static Dictionary<string, Sprite> m_icon_sprites;

	/// <summary>
	/// The order matters: the indexes and the sprite entries are built from m_properties, so it
	/// must be filled first. A duplicate id in the table makes Dictionary.Add throw here, which
	/// surfaces as a TypeInitializationException on the first use of the class.
	/// </summary>
	static TrackResourceManager()
	{
		m_properties = get_properties();
		generate_indexes();
		m_icon_sprites = new Dictionary<string, Sprite>();
		foreach (string id in m_all_ids)
		{
			m_icon_sprites[id] = null;
		}
	}

	/// <summary>
	/// Returns the shared array itself, so a caller that writes into it changes the index for every
	/// other caller.
	/// </summary>
	public static string[] track_ids()
	{
		return m_all_ids;
	}

	public static string[] track_ids( Environment environment,
                                      Difficulty difficulty )
	{
		return m_env_diff_ids[(int)environment, (int)difficulty];
	}

	public static string[] track_ids( Environment environment )
	{
		return m_env_ids[(int)environment];
	}

	/// <summary>
	/// Moves to the following id in the same environment and difficulty. After the last one it
	/// moves to the first id of the next difficulty, so raceway_easy_003 leads to
	/// raceway_medium_001. After the expert tracks it logs and returns null. An unknown id throws
	/// from properties() before any index is read.
	/// </summary>
	public static string next_environment_track_id(string track_id)
	{
		string next = null;
		Properties props = properties(track_id);
		string[] ids = track_ids(props.environment, props.difficulty);
		int i = Array.IndexOf(ids, track_id);
		if (i < ids.Length - 1)
		{
			next = ids[i + 1];
		}
		else if (props.difficulty < Difficulty.ExtraHard)
		{
			var diff = props.difficulty + 1;
			next = track_ids(props.environment, diff)[0];
		}
		else
			Slog.Log("TrackResourceManager.next_environment_track_id(): No more tracks after: " + track_id);

		return next;
	}

	/// <summary>
	/// Throws KeyNotFoundException for an id that is not in the table.
	/// </summary>
	public static Properties properties(string track_id)
	{
		return m_properties[track_id];
	}

	public static Sprite icon_sprite(string track_id)
	{
		return m_icon_sprites[track_id];
	}

	/// <summary>
	/// Also accepts ids that are not in the table, adding a new entry rather than throwing.
	/// </summary>
	public static void set_icon_sprite(string track_id, Sprite sprite)
	{
		m_icon_sprites[track_id] = sprite;
	}

	/// <summary>
	/// Builds the id that props_from_name parses: for example City, Hard, 2 gives city_hard_002,
	/// and ExtraHard is spelled expert. A sequence outside 1 to 10 leaves the last part empty,
	/// because concatenating a null string adds nothing.
	/// </summary>
	public static string make_track_id(Environment environment, Difficulty difficulty, int sequence)
	{
		string env_prefix = null;
		switch (environment)
		{
			case Environment.City:
				env_prefix = "city_";
				break;
			case Environment.OffRoad:
				env_prefix = "offroad_";
				break;
			case Environment.Race:
				env_prefix = "raceway_";
				break;
			case Environment.Workshop:
				env_prefix = "workshop_";
				break;
		}

		string diff_suffix = null;
		switch (difficulty)
		{
			case Difficulty.Easy:
				diff_suffix = "easy_";
				break;
			case Difficulty.Medium:
				diff_suffix = "medium_";
				break;
			case Difficulty.Hard:
				diff_suffix = "hard_";
				break;
			case Difficulty.ExtraHard:
				diff_suffix = "expert_";
				break;
		}

		string seq = null;
		switch (sequence)
		{
			case 1:
				seq = "001";
				break;
			case 2:
				seq = "002";
				break;
			case 3:
				seq = "003";
				break;
			case 4:
				seq = "004";
				break;
			case 5:
				seq = "005";
				break;
			case 6:
				seq = "006";
				break;
			case 7:
				seq = "007";
				break;
			case 8:
				seq = "008";
				break;
			case 9:
				seq = "009";
				break;
			case 10:
				seq = "010";
				break;
		}

		return env_prefix + diff_suffix + seq;
	}

	/// <summary>
	/// Returns the localized label; an enum value not listed here yields an empty string.
	/// </summary>
	public static string difficulty_string(Difficulty difficulty)
	{
		string str = string.Empty;
		switch (difficulty)
		{
            case Difficulty.Easy:
				str = Language.Get("DIFF_EASY");
				break;
			case Difficulty.Medium:
				str = Language.Get("DIFF_MEDIUM");
				break;
			case Difficulty.Hard:
				str = Language.Get("DIFF_HARD");
				break;
			case Difficulty.ExtraHard:
				str = Language.Get("DIFF_EXPERT");
				break;
        }
		return str;
    }

	public static string environment_string(Environment environment)
	{
		string str = string.Empty;
		switch (environment)
		{
			case Environment.Race:
				str = Language.Get("ENV_RACE");
				break;
			case Environment.OffRoad:
				str = Language.Get("ENV_OFFROAD");
				break;
			case Environment.City:
				str = Language.Get("ENV_CITY");
				break;
			case Environment.Workshop:
				str = Language.Get("ENV_WORKSHOP");
				break;
		}
		return str;
	}

	private static void generate_indexes()
	{
		// all ids
		m_all_ids = new string[m_properties.Count];
		m_properties.Keys.CopyTo(m_all_ids, 0);
		// Zero-padded sequences make the sorted order follow the sequence number within each
		// environment and difficulty, so 002 comes before 010. The per-group lists built below
		// inherit this order.
		Array.Sort(m_all_ids);

		// These counts rely on Workshop and ExtraHard being the last values of enums that start at
		// zero, giving 4 environments and 4 difficulties.
		int num_environments = (int)Environment.Workshop + 1;
		int num_difficulties = (int)Difficulty.ExtraHard + 1;

		// env ids, env-diff ids
		var env_ids_lists = new List<string>[num_environments];
		var env_diff_ids_lists = new List<string>[num_environments, num_difficulties];
		for (int i = 0; i < num_environments; i++)
			for (int j = 0; j < num_difficulties; j++)
			{
				env_ids_lists[i] = new List<string>();
				env_diff_ids_lists[i, j] = new List<string>();
			}
		foreach (string id in m_all_ids)
		{
			var props = m_properties[id];
			env_ids_lists[(int)props.environment].Add(id);
			env_diff_ids_lists[(int)props.environment, (int)props.difficulty].Add(id);
		}
		m_env_ids = new string[num_environments][];
		m_env_diff_ids = new string[num_environments, num_difficulties][];
		for (int i = 0; i < num_environments; i++)
		{
			m_env_ids[i] = env_ids_lists[i].ToArray();
			for (int j = 0; j < num_difficulties; j++)
				m_env_diff_ids[i, j] = env_diff_ids_lists[i, j].ToArray();
		}
	}

	/// <summary>
	/// The table of every track and its par time, all of which are 110. Adding a track takes one
	/// add_props line with an id in the environment_difficulty_sequence form.
	/// </summary>
	private static Dictionary<string, Properties> get_properties()
	{
		var props = new Dictionary<string, Properties>();

        add_props(props, "raceway_easy_001", 110);
        add_props(props, "raceway_easy_002", 110);
        add_props(props, "raceway_easy_003", 110);

        add_props(props, "raceway_medium_001", 110);
        add_props(props, "raceway_medium_002", 110);

        add_props(props, "raceway_hard_001", 110);
        add_props(props, "raceway_hard_002", 110);

        add_props(props, "raceway_expert_001", 110);

        add_props(props, "offroad_easy_001", 110);
        add_props(props, "offroad_easy_002", 110);
        add_props(props, "offroad_easy_003", 110);

        add_props(props, "offroad_medium_001", 110);
        add_props(props, "offroad_medium_002", 110);

        add_props(props, "offroad_hard_001", 110);
        add_props(props, "offroad_hard_002", 110);

        add_props(props, "offroad_expert_001", 110);

        add_props(props, "city_easy_001", 110);
        add_props(props, "city_easy_002", 110);
        add_props(props, "city_easy_003", 110);

        add_props(props, "city_medium_001", 110);
        add_props(props, "city_medium_002", 110);

        add_props(props, "city_hard_001", 110);
        add_props(props, "city_hard_002", 110);

        add_props(props, "city_expert_001", 110);

        add_props(props, "workshop_easy_001", 110);
        add_props(props, "workshop_easy_002", 110);
        add_props(props, "workshop_easy_003", 110);

        add_props(props, "workshop_medium_001", 110);
        add_props(props, "workshop_medium_002", 110);

        add_props(props, "workshop_hard_001", 110);
        add_props(props, "workshop_hard_002", 110);

        add_props(props, "workshop_expert_001", 110);

		return props;
	}

	/// <summary>
	/// Parses an id such as city_hard_002 into City, Hard and sequence 2. A part it does not
	/// recognize is logged and left at its default of Race, Easy or 1. An id with fewer than three
	/// parts makes the part indexing throw.
	/// </summary>
	private static Properties props_from_name(string name, float par_time)
	{
		var props = new Properties();

		// name composed of three, underscore-separated parts
		var parts = name.Split('_');

		// first is environment
		Environment environment = Environment.Race;
		switch (parts[0])
		{
			case "offroad":
				environment = Environment.OffRoad;
				break;
			case "raceway":
				environment = Environment.Race;
				break;
			case "city":
				environment = Environment.City;
				break;
			case "workshop":
				environment = Environment.Workshop;
				break;
			default:
				Debug.LogError("Invalid environment: " + parts[0]);
				break;
		}

		// second is difficulty
		Difficulty difficulty = Difficulty.Easy;
		switch (parts[1])
		{
			case "easy":
				difficulty = Difficulty.Easy;
				break;
			case "medium":
				difficulty = Difficulty.Medium;
				break;
			case "hard":
				difficulty = Difficulty.Hard;
				break;
            case "expert":
				difficulty = Difficulty.ExtraHard;
				break;
			default:
				Debug.LogError("Invalid difficulty: " + parts[1]);
				break;
		}

		// last is sequence
		int sequence = 1;
		switch (parts[2])
		{
			case "001":
				sequence = 1;
				break;
			case "002":
				sequence = 2;
				break;
			case "003":
				sequence = 3;
				break;
			case "004":
				sequence = 4;
				break;
			case "005":
				sequence = 5;
				break;
			case "006":
				sequence = 6;
				break;
			case "007":
				sequence = 7;
				break;
			case "008":
				sequence = 8;
				break;
			case "009":
				sequence = 9;
				break;
			case "010":
				sequence = 10;
				break;
			default:
				Debug.LogError("Invalid sequence: " + parts[2]);
				break;
		}

		props.environment = environment;
		props.difficulty = difficulty;
		props.sequence = sequence;
		props.par_time = par_time;

		return props;
	}

	private static void add_props(Dictionary<string, Properties> props_dict, string name, float par_time)
	{
		props_dict.Add(name, props_from_name(name, par_time));
	}
}
