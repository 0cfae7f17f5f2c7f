namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// base of a component that exists once: Instance creates its GameObject on first use and keeps it across scenes
    /// </summary>
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        static T s_instance;

        public static T Instance
        {
            get
            {
                if (s_instance == null)
                {
                    GameObject go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<T>();
                }
                return s_instance;
            }
        }
    }
}
