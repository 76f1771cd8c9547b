// Stand-in for the game's Version: the game's version string (here the version of the stand-in Game assembly).
public static class Version
{
    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return typeof(Version).Assembly.GetName().Version.ToString();
    }
}
