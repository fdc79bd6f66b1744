namespace SensorPulse.Localization
{
    /// <summary>UI languages; the setting stores the member name.</summary>
    public enum AppLanguage
    {
        English,
        German,
        French,
        Spanish,
        Italian,
        Polish,
    }
}
