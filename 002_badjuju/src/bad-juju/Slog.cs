namespace eltero
{
    using UnityEngine;

    /// <summary>
    /// the framework's log: hands on to Debug.Log*
    /// </summary>
    public static class Slog
    {
        /// <summary>
        /// when set, verbose output (full request and response bodies) is logged too
        /// </summary>
        public static bool debug_output = false;

        public static void Log(object message)
        {
            Debug.Log(message);
        }

        public static void LogWarning(object message)
        {
            Debug.LogWarning(message);
        }

        public static void LogError(object message)
        {
            Debug.LogError(message);
        }
    }
}
