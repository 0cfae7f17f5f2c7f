/*
 * Holds an in-memory catalogue of cars loaded from a JSON array, keyed by trimmed car ID, and
 * answers lookups against it. setup_cars_from_json rebuilds the dictionary and the derived ID and
 * minicollection arrays in one pass, and every other member reads that shared static state, so
 * lookups return defaults or empty results until it has run successfully. While loading, each
 * car's physical dimensions and wheel offsets are derived from its track image size. QR and key
 * codes are matched by hashing the scanned text and comparing it with the stored hash, not the raw
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

public class CarResourceManager
{
    public enum VehicleClass
    {
        Racer = 0,
        Sports,
        Sedan,
        OffRoad,
        Truck,
        HugeTruck,
        Motorcyle,
        Van
    }

    public enum VehicleSeries
    {
        City = 0,
        Race,
        Offroad,
        Workshop
    }

    /// <summary>
    /// Four per-car stats, expected within car_attribute_min..car_attribute_max (or
    /// car_attribute_max_mission_madness).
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
    }

    /// <summary>
    /// Shape of one element of the JSON array read by setup_cars_from_json; the asset bundle fields
    /// here are copied into Properties during loading.
    /// </summary>
    public struct CarResource
    {
        public string car_id;
        public string track_image_url;
        public string garage_img_url;

        public uint asset_bundle;
        public uint asset_bundle_crc;

        public Properties properties;
    }

    /// <summary>
    /// Per-car data kept in the dictionary; length, width and the four wheel offsets are
    /// overwritten by props_from_image_size when loaded, so any JSON values for them are ignored.
    /// </summary>
    public struct Properties
    {
        public int version;
        public string name;
        public VehicleClass vehicle_class;
        public VehicleSeries vehicle_series;
        public string minicollection;
        public float length;
        public float width;
        public float front_wheel_offset;
        public float rear_wheel_offset;
        public float front_wheel_lateral_offset;
        public float rear_wheel_lateral_offset;
        public string qr_code;
        public string key_code;
        public bool exclude;

        public int x_offset;
        public int y_offset;

        public int track_w;
        public int track_h;

        public bool thunt;
        public string tier;
        public string make;
        public string color;
        public string style;
        public int release;

        public uint asset_bundle;
        public uint asset_bundle_crc;
    }

    public const int car_attribute_min = 1;
    public const int car_attribute_max = 9;

    public const int car_attribute_max_mission_madness = 10;

    public const string mission_madness_golden_car_id = "CDF56";

    /// <summary>
    /// Shared state, replaced wholesale by setup_cars_from_json; the arrays below keep the JSON
    /// order of first occurrences.
    /// </summary>
    private static Dictionary<string, Properties> m_properties = new Dictionary<string, Properties>(100);
    private static string[] m_asset_bundle_order_ids = new string[]{};
    private static string[] m_asset_bundle_order_ids_not_excluded = new string[]{};
    private static string[] m_minicollections_not_excluded = new string[]{};

    public static bool has_car(string car_id)
    {
        return m_properties.ContainsKey(car_id);
    }

    public static string[] car_ids
    {
        get
        {
            return m_asset_bundle_order_ids;
        }
    }

    public static string[] car_ids_not_excluded
    {
        get
        {
            return m_asset_bundle_order_ids_not_excluded;
        }
    }

    public static string[] minicollections_not_excluded
    {
        get
        {
            return m_minicollections_not_excluded;
        }
    }

    /// <summary>
    /// Unknown IDs yield a placeholder instead of throwing; exclude is true so callers filtering on
    /// exclude skip it.
    /// </summary>
    public static Properties properties(string car_id)
    {
        if (has_car(car_id))
        {
            return m_properties[car_id.Trim()];
        }
        else
        {
            Debug.LogWarning("CarResourceManager: accessing non existing car " + car_id + ", using default.");
            Properties pr = new CarResourceManager.Properties();
            pr.version = 0;
            pr.name = "...";
            pr.qr_code = string.Empty;
            pr.key_code = string.Empty;
            pr.exclude = true;
            pr.tier = string.Empty;
            pr.make = "...";
            pr.color = "...";
            pr.style = "...";
            pr.release = 0;
            // Placeholder size 175x300 traced through props_from_image_size gives length 3.75,
            // width 2.1875, wheel offsets ±1.40625 and lateral offsets 0.875.
            pr.track_w = 175;
            pr.track_h = 300;
            return props_from_image_size(pr, pr.track_w, pr.track_h);
        }
    }

    /// <summary>
    /// Stored qr_code values are hashes, so the scanned text is hashed first; the scan is linear
    /// and returns the first key in dictionary enumeration order whose hash matches, or null on
    /// empty input or no match.
    /// </summary>
    public static string find_qr_code(string qr_code)
    {
        if (qr_code == string.Empty) { return null; }

        string hash = hash_code(qr_code);

        foreach (KeyValuePair<string, Properties> entry in m_properties)
        {
            Properties props = entry.Value;
            if (props.qr_code == hash)
            {
                return entry.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Same lookup as find_qr_code but against the stored key_code hashes; the hash is
    /// case-insensitive because hash_code lowercases its input.
    /// </summary>
    public static string find_key_code(string key_code)
    {
        if (key_code == string.Empty) { return null; }

        string hash = hash_code(key_code);
        key_code = key_code.ToLower();

        foreach (KeyValuePair<string, Properties> entry in m_properties)
        {
            Properties props = entry.Value;
            if (props.key_code == hash)
            {
                return entry.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Each stat is drawn from the lowest third of the range: attr_max is 9/3 = 3, the float range
    /// 1..3.9 is inclusive, and truncating to int gives 1, 2 or 3.
    /// </summary>
    public static CarAttributes gen_initial_random_attributes()
    {
        float attr_max = (car_attribute_max / 3f);
        return new CarAttributes(
            (int)UnityEngine.Random.Range(car_attribute_min, attr_max + 0.9f), // Round down because of float range
            (int)UnityEngine.Random.Range(car_attribute_min, attr_max + 0.9f),
            (int)UnityEngine.Random.Range(car_attribute_min, attr_max + 0.9f),
            (int)UnityEngine.Random.Range(car_attribute_min, attr_max + 0.9f));
    }

    /// <summary>
    /// Arrays are cleared before parsing so a failed load leaves no stale IDs; on any exception the
    /// dictionary is also emptied, leaving the catalogue empty rather than partly filled.
    /// </summary>
    public static void setup_cars_from_json(string json_str)
    {
        try
        {
            m_asset_bundle_order_ids = new string[]{};
            m_asset_bundle_order_ids_not_excluded = new string[]{};
            m_minicollections_not_excluded = new string[]{};

            CarResource[] cars = JsonConvert.DeserializeObject<CarResource[]>(json_str);

            m_properties = new Dictionary<string, Properties>();
            List<string> car_id_list = new List<string>();
            HashSet<string> minicollection_set = new HashSet<string>();

            foreach (CarResource car in cars)
            {
                string temp_key = car.car_id.Trim();

                // With duplicate IDs the first entry wins and later ones are only logged, so the
                // ID lists never contain repeats.
                if (m_properties.ContainsKey(temp_key))
                {
                    Debug.LogWarning("CarResourceManager: found duplicate car ID: "+temp_key);
                }
                else
                {   
                    Properties newProps = CarResourceManager.props_from_image_size(car.properties, car.properties.track_w, car.properties.track_h);
                    newProps.asset_bundle = car.asset_bundle;
                    newProps.asset_bundle_crc = car.asset_bundle_crc;

                    m_properties.Add(temp_key, newProps);
                    car_id_list.Add(temp_key);

                    // Minicollections are gathered only from included cars with a non-empty name;
                    // the set removes repeats and the list is sorted alphabetically below.
                    if (!newProps.exclude && !string.IsNullOrEmpty(newProps.minicollection))
                    {
                        minicollection_set.Add(newProps.minicollection);
                    }
                }
            }

            m_asset_bundle_order_ids = car_id_list.ToArray();

            List<string> temp_not_excluded_car_ids = new List<string>();
            // Runs after the dictionary is complete so properties() finds every ID; the filtered
            // list keeps the JSON order.
            foreach (string carId in m_asset_bundle_order_ids)
            {
                CarResourceManager.Properties props = CarResourceManager.properties(carId);
                if (!props.exclude)
                {
                    temp_not_excluded_car_ids.Add(carId);
                }
            }
            m_asset_bundle_order_ids_not_excluded = temp_not_excluded_car_ids.ToArray();

            var minicollection_list = new List<string>(minicollection_set);
            minicollection_list.Sort();
            m_minicollections_not_excluded = minicollection_list.ToArray();
        }
        catch (Exception exc)
        {
            Debug.LogError("Couldn't parse car JSON: "+exc);
            m_properties = new Dictionary<string, Properties>();
        }
    }

    /// <summary>
    /// Prefixes the code, lowercases the whole string, takes SHA-1 of its UTF-8 bytes and returns
    /// the 20-byte digest as a 28-character Base64 string; stored codes must have been produced the
    /// same way to match.
    /// </summary>
    public static string hash_code(string code)
    {
        string key = "qrscan" + code;
        key = key.ToLower();

        SHA1Managed sha1 = new SHA1Managed();

        byte[] encoded_key = Encoding.UTF8.GetBytes(key + "");
        byte[] hashed_key = sha1.ComputeHash(encoded_key);

        sha1.Clear();

        return System.Convert.ToBase64String(hashed_key);
    }

    // Very rough estimate of how to make a reasonable physical model out of a 2d image
    private static Properties props_from_image_size(Properties props, int width, int height)
    {
        // Height in pixels maps to length at 80 pixels per unit, e.g. 300 px gives 3.75; width
        // keeps the image aspect ratio.
        props.length = (((float)height)/80f)*1f;
        props.width = props.length * (((float)width)/((float)height));
        // Axles sit at ±37.5% of the length from the centre, i.e. 75% wheelbase split evenly.
        props.front_wheel_offset = props.length*0.75f*0.5f;
        props.rear_wheel_offset = -props.length*0.75f*0.5f;
        // Motorcycles get both wheels on the centre line; other classes place wheels at 40% of the
        // width to each side.
        if(props.vehicle_class == VehicleClass.Motorcyle)
        {
            props.front_wheel_lateral_offset = 0;
            props.rear_wheel_lateral_offset = 0;
        }
        else
        {
            props.front_wheel_lateral_offset = props.width*0.8f*0.5f;
            props.rear_wheel_lateral_offset = props.width*0.8f*0.5f;
        }

        return props;
    }

    /// <summary>
    /// Returns included cars from car_ids whose series matches, or all series when force_all_series
    /// is set, and whose tier matches case-insensitively; an empty tier accepts every tier.
    /// </summary>
    private static Dictionary<string, Properties> car_props_for_series_internal(VehicleSeries series, string tier, bool force_all_series)
    {
        Dictionary<string, Properties> car_props = new Dictionary<string, Properties>();

        foreach (string car_id in car_ids)
        {
            string temp_key = car_id.Trim();
            Properties temp_prop = properties(temp_key);

            if (!temp_prop.exclude)
            {
                if ((temp_prop.vehicle_series == series || force_all_series) && (tier == string.Empty || temp_prop.tier.ToLower() == tier.ToLower()))
                {
                    car_props.Add(temp_key, temp_prop);
                }
            }
        }

        return car_props;
    }
}
