namespace SensorPulse.Helpers
{
    /// <summary>The Help.* texts of the help window, in the active language.</summary>
    public static class HelpStrings
    {
        public static string Get(string key) => Loc.Get(key);

        public static string Format(string key, params object[] args) => Loc.Format(key, args);
    }
}
