/*
 * Switches the running application's language. Apply records the chosen AppLanguage and swaps the
 * string table that GetString and FormatString read. It then sets the process and thread cultures,
 * stamps the matching XmlLanguage on open windows and puts a fresh string ResourceDictionary into
 * a fixed slot of the application's merged dictionaries. LanguageChanged is raised last.
 * ApplyFromSetting turns a saved value, either an enum name or a culture code, into a language and
 * falls back to English. All state is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace SensorPulse.Localization
{
    /// <summary>Applies UI culture and resource strings for the active <see cref="AppLanguage"/>.</summary>
    public static class LocalizationService
    {
        public static AppLanguage CurrentLanguage { get; private set; } = AppLanguage.English;

        public static event EventHandler? LanguageChanged;

        /// <summary>
        /// Slot in Application.Resources.MergedDictionaries that holds the strings;
        /// UpdateStringResources pads the list so this index exists.
        /// </summary>
        private const int StringsDictionaryIndex = 3;
        /// <summary>
        /// Starts as English, so GetString works before Apply has ever run.
        /// </summary>
        private static IReadOnlyDictionary<string, string> _strings = StringTablesEnglish.All;

        /// <summary>
        /// CurrentLanguage must be set before UpdateStringResources, which reads it. The event
        /// fires last, with a null sender because the class is static, so handlers already see the
        /// new strings and culture.
        /// </summary>
        public static void Apply(AppLanguage language)
        {
            CurrentLanguage = language;
            _strings = GetStringTable(language);
            ApplyCulture(language);
            UpdateStringResources();
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void ApplyFromSetting(string? savedLanguage)
        {
            if (TryParseLanguage(savedLanguage, out var language))
            {
                Apply(language);
                return;
            }

            // Empty or unrecognised values still go through Apply, so cultures and resources are
            // always set on startup.
            Apply(AppLanguage.English);
        }

        /// <summary>
        /// Yields the enum name, which TryParseLanguage accepts case-insensitively, so saved values
        /// round-trip.
        /// </summary>
        public static string ToSettingValue(AppLanguage language) => language.ToString();

        public static string GetLanguageFolder() => GetLanguageFolder(CurrentLanguage);

        public static string GetLanguageFolder(AppLanguage language) => language switch
        {
            AppLanguage.German => "de",
            AppLanguage.French => "fr",
            AppLanguage.Spanish => "es",
            AppLanguage.Italian => "it",
            AppLanguage.Polish => "pl",
            _ => "en"
        };

        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            // A missing key returns the key itself: if "Foo" has no entry, the result is "Foo".
            // Null or empty keys give an empty string.
            return _strings.TryGetValue(key, out var value) ? value : key;
        }

        public static string GetChannelString(string websiteKey, string storeKey) => GetString(websiteKey);

        public static string FormatString(string key, params object[] args)
        {
            var format = GetString(key);
            // Without arguments the text is returned untouched, so literal braces survive. With
            // arguments, string.Format uses the current culture that ApplyCulture set, e.g. "{0}
            // sensors" with 3 gives "3 sensors". It throws FormatException if the text has more
            // placeholders than arguments.
            return args is { Length: > 0 } ? string.Format(format, args) : format;
        }

        public static ResourceDictionary CreateResourceDictionary(AppLanguage language)
        {
            var table = GetStringTable(language);
            // A new dictionary is built and every pair copied on each call; the string table
            // itself is not exposed.
            var dictionary = new ResourceDictionary();
            foreach (var pair in table)
                dictionary[pair.Key] = pair.Value;

            return dictionary;
        }

        private static void ApplyCulture(AppLanguage language)
        {
            var culture = GetCultureInfo(language);
            // The Default* properties affect threads started later. The two CurrentThread
            // assignments change the calling thread immediately.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // WPF elements take their formatting culture from their Language property, not from
            // CultureInfo, so it is set separately.
            ApplyXmlLanguageToOpenWindows(culture);
        }

        /// <summary>
        /// Covers windows created after Apply, because ApplyXmlLanguageToOpenWindows only reaches
        /// windows open at the time of the call.
        /// </summary>
        public static void ApplyToWindow(FrameworkElement root)
        {
            if (root is null)
                return;

            var culture = GetCultureInfo(CurrentLanguage);
            ApplyXmlLanguage(root, XmlLanguage.GetLanguage(culture.IetfLanguageTag));
        }

        private static void ApplyXmlLanguageToOpenWindows(CultureInfo culture)
        {
            // There is no Application outside a running WPF app, for example in tests, so window
            // updates are skipped.
            if (Application.Current is null)
                return;

            var language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
            foreach (Window window in Application.Current.Windows)
                window.Language = language;
        }

        private static void ApplyXmlLanguage(FrameworkElement root, XmlLanguage language)
        {
            if (root is not null)
                root.Language = language;
        }

        private static IReadOnlyDictionary<string, string> GetStringTable(AppLanguage language) => language switch
        {
            AppLanguage.German => StringTablesGerman.All,
            AppLanguage.French => StringTablesFrench.All,
            AppLanguage.Spanish => StringTablesSpanish.All,
            AppLanguage.Italian => StringTablesItalian.All,
            AppLanguage.Polish => StringTablesPolish.All,
            _ => StringTablesEnglish.All
        };

        private static CultureInfo GetCultureInfo(AppLanguage language) => language switch
        {
            AppLanguage.German => new CultureInfo("de-DE"),
            AppLanguage.French => new CultureInfo("fr-FR"),
            AppLanguage.Spanish => new CultureInfo("es-ES"),
            AppLanguage.Italian => new CultureInfo("it-IT"),
            AppLanguage.Polish => new CultureInfo("pl-PL"),
            _ => new CultureInfo("en-US")
        };

        private static bool TryParseLanguage(string? savedLanguage, out AppLanguage language)
        {
            language = AppLanguage.English;
            if (string.IsNullOrWhiteSpace(savedLanguage))
                return false;

            var trimmed = savedLanguage.Trim();
            // Tried first, so enum names such as "german" match in any casing.
            if (Enum.TryParse(trimmed, ignoreCase: true, out AppLanguage parsed))
            {
                language = parsed;
                return true;
            }

            // Culture codes are matched after trimming and lowercasing: " DE-de " becomes "de-de"
            // and maps to German.
            switch (trimmed.ToLowerInvariant())
            {
                case "de":
                case "de-de":
                    language = AppLanguage.German;
                    return true;
                case "fr":
                case "fr-fr":
                    language = AppLanguage.French;
                    return true;
                case "es":
                case "es-es":
                    language = AppLanguage.Spanish;
                    return true;
                case "it":
                case "it-it":
                    language = AppLanguage.Italian;
                    return true;
                case "pl":
                case "pl-pl":
                    language = AppLanguage.Polish;
                    return true;
                case "en":
                case "en-us":
                case "en-gb":
                    language = AppLanguage.English;
                    return true;
                default:
                    return false;
            }
        }

        private static void UpdateStringResources()
        {
            if (Application.Current is null)
                return;

            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var stringTable = CreateResourceDictionary(CurrentLanguage);

            // Replacing the existing slot keeps exactly one string dictionary, and DynamicResource
            // lookups pick up the new values.
            if (dictionaries.Count > StringsDictionaryIndex)
            {
                dictionaries[StringsDictionaryIndex] = stringTable;
                return;
            }

            // If Count is 1, two empty dictionaries are added, so the strings land at index 3.
            while (dictionaries.Count < StringsDictionaryIndex)
                dictionaries.Add(new ResourceDictionary());

            dictionaries.Add(stringTable);
        }
    }
}
