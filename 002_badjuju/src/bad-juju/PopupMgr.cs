namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// one message popup at a time: a title and a text (Title, Text) and, for the OK/TEXT_OK/TEXT_CLOSE
    /// styles, an immediate-mode GUI button ("OK" or "Close") that hides it; ANIM waits for HidePopup
    /// </summary>
    public class PopupMgr : MonoSingleton<PopupMgr>
    {
        public enum Style
        {
            OK,
            ANIM,
            TEXT_OK,
            TEXT_CLOSE,
        }

        static bool s_showing;
        static string s_title;
        static string s_text;
        static Style s_style;

        public static bool PopupIsShowing
        {
            get { return s_showing; }
        }

        public static string Title
        {
            get { return s_title; }
        }

        public static string Text
        {
            get { return s_text; }
        }

        public static Style CurrentStyle
        {
            get { return s_style; }
        }

        public static void ShowPopup(string title, string text, Style style)
        {
            s_title = title;
            s_text = text;
            s_style = style;
            s_showing = true;
            Instance.enabled = true; // creates the object that draws it
        }

        public static void HidePopup()
        {
            s_showing = false;
        }

        void OnGUI()
        {
            if (!s_showing)
            {
                return;
            }
            if (s_style != Style.ANIM)
            {
                string button = s_style == Style.TEXT_CLOSE ? "Close" : "OK";
                if (GUI.Button(new Rect(Screen.width * 0.4f, Screen.height * 0.6f, Screen.width * 0.2f, Screen.height * 0.08f), button))
                {
                    HidePopup();
                }
            }
        }
    }
}
