using System;
using SensorPulse.Localization;

namespace SensorPulse.Helpers
{
    /// <summary>
    /// Website screenshot run, switched on from the command line: --screenshots [language], where
    /// the language is an AppLanguage name (English when absent).
    /// </summary>
    public static class ScreenshotMode
    {
        public const string Argument = "--screenshots";

        public static bool IsActive { get; private set; }

        public static AppLanguage Language { get; private set; } = AppLanguage.English;

        public static bool TryActivate(string[] args)
        {
            if (args == null)
                return false;

            for (int i = 0; i < args.Length; i++)
            {
                if (!string.Equals(args[i], Argument, StringComparison.OrdinalIgnoreCase))
                    continue;

                IsActive = true;
                if (i + 1 < args.Length && Enum.TryParse(args[i + 1], true, out AppLanguage language))
                    Language = language;
                return true;
            }

            return false;
        }
    }
}
