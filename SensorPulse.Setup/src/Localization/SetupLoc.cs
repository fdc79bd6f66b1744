using System;
using System.Collections.Generic;
using System.Globalization;

namespace SensorPulse.Setup.Localization
{
    internal static class SetupLoc
    {
        /// <summary>
        /// The text of the key in the language of the current UI culture, else the English text,
        /// else the key itself.
        /// </summary>
        public static string Get(string key)
        {
            if (GetTable(CurrentLanguage).TryGetValue(key, out var text)
                || SetupStringTablesEnglish.All.TryGetValue(key, out text))
            {
                return text;
            }

            return key;
        }

        /// <summary>
        /// Without arguments the text is returned unformatted; a text whose placeholders don't fit
        /// is returned raw rather than failing.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            var text = Get(key);
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// Read on every lookup, so the language follows the UI culture. Any language other than
        /// German or Italian gets English.
        /// </summary>
        private static SetupLanguage CurrentLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "de":
                        return SetupLanguage.German;
                    case "it":
                        return SetupLanguage.Italian;
                    default:
                        return SetupLanguage.English;
                }
            }
        }

        private static IReadOnlyDictionary<string, string> GetTable(SetupLanguage language)
        {
            return language switch
            {
                SetupLanguage.German => SetupStringTablesGerman.All,
                SetupLanguage.Italian => SetupStringTablesItalian.All,
                _ => SetupStringTablesEnglish.All,
            };
        }
    }
}
