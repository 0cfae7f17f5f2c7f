namespace eltero
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using UnityEngine;

    /// <summary>
    /// the game's texts per language, read from Resources/strings.txt: tab-separated, first line "KEY" and one
    /// LanguageCode per column, then one line per key; an empty cell falls back to English, "\n" is a line break.
    /// The chosen language is kept in UserData.
    /// </summary>
    public static class Language
    {
        const string USER_DATA_KEY = "eltero_language";

        static Dictionary<LanguageCode, Dictionary<string, string>> s_tables;
        static LanguageCode[] s_languages;
        static LanguageCode s_current = LanguageCode.Unassigned;

        /// <summary>
        /// the languages the string table holds
        /// </summary>
        public static LanguageCode[] Languages
        {
            get
            {
                load();
                return s_languages;
            }
        }

        /// <summary>
        /// true when the current language needs characters outside the game's default fonts
        /// </summary>
        public static bool UsesRiskyCharacters
        {
            get
            {
                LanguageCode code = CurrentLanguage();
                return code == LanguageCode.GRE || code == LanguageCode.ZF || code == LanguageCode.ZH
                    || code == LanguageCode.ja || code == LanguageCode.ja_KANA;
            }
        }

        public static LanguageCode CurrentLanguage()
        {
            if (s_current == LanguageCode.Unassigned)
            {
                load();
                s_current = LanguageCode.ENG;
                string saved = UserData.GetString(USER_DATA_KEY);
                foreach (LanguageCode code in s_languages)
                {
                    if (code.ToString() == saved)
                    {
                        s_current = code;
                    }
                }
            }
            return s_current;
        }

        /// <summary>
        /// makes code the current language, keeps the choice and has every text on screen re-read ("OnLocalize")
        /// </summary>
        public static void SwitchLanguage(LanguageCode code)
        {
            s_current = code;
            UserData.SetString(USER_DATA_KEY, code.ToString());
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (go.transform.parent == null)
                {
                    go.BroadcastMessage("OnLocalize", SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        /// <summary>
        /// the text for key in the current language, else in English, else the key itself
        /// </summary>
        public static string Get(string key)
        {
            return Get(CurrentLanguage(), key, Get(LanguageCode.ENG, key, key));
        }

        public static string Get(LanguageCode code, string key, string fallback)
        {
            load();
            Dictionary<string, string> table;
            string text;
            if (key != null && s_tables.TryGetValue(code, out table) && table.TryGetValue(key, out text))
            {
                return text;
            }
            return fallback;
        }

        public static string FormatInteger(int value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        static void load()
        {
            if (s_tables != null)
            {
                return;
            }
            string[] lines = ((TextAsset)Resources.Load("strings")).text.Split('\n');
            string[] header = lines[0].TrimEnd('\r').Split('\t');
            s_languages = new LanguageCode[header.Length - 1];
            s_tables = new Dictionary<LanguageCode, Dictionary<string, string>>();
            for (int c = 1; c < header.Length; ++c)
            {
                s_languages[c - 1] = (LanguageCode)Enum.Parse(typeof(LanguageCode), header[c]);
                s_tables[s_languages[c - 1]] = new Dictionary<string, string>();
            }
            for (int i = 1; i < lines.Length; ++i)
            {
                string[] cells = lines[i].TrimEnd('\r').Split('\t');
                for (int c = 1; c < cells.Length && c < header.Length; ++c)
                {
                    if (cells[c] != string.Empty)
                    {
                        s_tables[s_languages[c - 1]][cells[0]] = cells[c].Replace("\\n", "\n");
                    }
                }
            }
        }
    }
}
