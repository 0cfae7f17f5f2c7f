/// <summary>
/// what this build of the game is: its target and the editions it is not (web player, China)
/// </summary>
public static class HWConfig
{
    public static bool webplayer = false;

    public static bool china = false;

    /// <summary>
    /// the player's language as the hosting web page gives it (web player only)
    /// </summary>
    public static string external_language_pref = string.Empty;

    /// <summary>
    /// the build target's name; lowercased, it begins the names of the content server's asset bundles
    /// </summary>
    public static string build_target_str()
    {
        return "StandaloneLinux";
    }
}
