/*
 * Checks Loc lookups in English, the completeness of the Italian and Polish tables, and language
 * switching through LocalizationService. The current language is process-wide, so the switching
 * tests restore English in a finally block. SwitchTo tolerates the WPF step of Apply failing where
 * PresentationCore is missing.
 */
using System;
using SensorPulse.Helpers;
using SensorPulse.Localization;
using SensorPulse.Models;
using Xunit;

namespace SensorPulse.Tests.Foundations
{
    public class LocTests
    {
        [Fact]
        public void Get_FormatAndSeverity_InEnglish()
        {
            Assert.Equal("Normal", Loc.Get("Severity.Normal"));
            // An unknown key comes back as the key itself.
            Assert.Equal("No.Such.Key", Loc.Get("No.Such.Key"));
            // The message and log path fill the format's placeholders; only the start is compared.
            Assert.StartsWith("An unexpected error occurred:\n\nboom\n", Loc.Format("App.Error.Message", "boom", "log.txt"));
            // capitalize: true upper-cases Critical, yet Unknown still comes back as "Unknown".
            Assert.Equal("CRITICAL", Loc.GetSeverity(SensorSeverity.Critical, capitalize: true));
            Assert.Equal("Warning", Loc.GetSeverity(SensorSeverity.Warning));
            Assert.Equal("Unknown", Loc.GetSeverity(SensorSeverity.Unknown, capitalize: true));
        }

        [Fact]
        public void Tables_ItalianAndPolishFallBackToEnglishForMissingKeys()
        {
            const string missingInItalian = "Main.Overlay.ShowFrametimeGraph";
            // A key missing from the Italian texts holds the English text, while translated keys
            // keep their own.
            Assert.Equal(StringTablesEnglish.All[missingInItalian], StringTablesItalian.All[missingInItalian]);
            Assert.Equal("Critico", StringTablesItalian.All["Severity.Critical"]);
            // Every English key must also exist in the Polish table.
            Assert.All(StringTablesEnglish.All.Keys, key => Assert.True(StringTablesPolish.All.ContainsKey(key), key));
        }

        [Fact]
        public void Apply_SwitchesToTheLanguagesText()
        {
            try
            {
                SwitchTo(AppLanguage.German);

                Assert.Equal(StringTablesGerman.All["Severity.Critical"], Loc.Get("Severity.Critical"));
                Assert.NotEqual(StringTablesEnglish.All["Main.Button.History"], Loc.Get("Main.Button.History"));
                var formatted = Loc.Format("Alert.Message.Format", "X1", "X2", "X3", 91.5);
                // No leftover brace shows the four arguments filled every placeholder.
                Assert.DoesNotContain("{", formatted);
                Assert.Contains("X2", formatted);
            }
            finally
            {
                SwitchTo(AppLanguage.English);
            }
        }

        [Fact]
        public void Polish_TextsHoldNoGarbledCharacters()
        {
            try
            {
                SwitchTo(AppLanguage.Polish);

                // Flags a question mark directly followed by ?, ., comma, quote, f or T, or a
                // doubled ellipsis, in the text of every Polish key.
                Assert.All(StringTablesPolish.All.Keys, key => Assert.DoesNotMatch(@"\?[?.,""fT]|……", Loc.Get(key)));
            }
            finally
            {
                SwitchTo(AppLanguage.English);
            }
        }

        /// <summary>
        /// Apply switches the table first; its next step (culture of open WPF windows) needs
        /// PresentationCore, which Mono lacks.
        /// </summary>
        internal static void SwitchTo(AppLanguage language)
        {
            try
            {
                LocalizationService.Apply(language);
            }
            catch (System.IO.FileNotFoundException ex) when (ex.Message.Contains("PresentationCore"))
            {
            }

            // Passes only if Apply switched the language before any swallowed PresentationCore
            // failure.
            Assert.Equal(language, LocalizationService.CurrentLanguage);
        }
    }
}
