/*
 * Keeps the player's named values in Unity's PlayerPrefs, with missing keys reading as empty text
 * or zero. Booleans are stored as the ints 1 and 0, and Flush saves pending changes.
 */
namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// the player's saved values, kept in PlayerPrefs
    /// </summary>
    public static class UserData
    {
        public static string GetString(string key)
        {
            // A missing key reads as "", the same as a stored empty string; HasKey tells them
            // apart.
            return PlayerPrefs.GetString(key, string.Empty);
        }

        public static void SetString(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
        }

        public static int GetInt(string key)
        {
            return PlayerPrefs.GetInt(key, 0);
        }

        public static void SetInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
        }

        public static bool GetBoolean(string key)
        {
            // Any nonzero stored int reads true, and a missing key reads false.
            return PlayerPrefs.GetInt(key, 0) != 0;
        }

        public static void SetBoolean(string key, bool value)
        {
            PlayerPrefs.SetInt(key, value ? 1 : 0);
        }

        public static bool HasKey(string key)
        {
            return PlayerPrefs.HasKey(key);
        }

        public static void DeleteAll()
        {
            // Deletes every PlayerPrefs key, including ones other code stores there, such as the
            // language choice.
            PlayerPrefs.DeleteAll();
        }

        /// <summary>
        /// writes the values to storage now
        /// </summary>
        public static void Flush()
        {
            PlayerPrefs.Save();
        }
    }
}
