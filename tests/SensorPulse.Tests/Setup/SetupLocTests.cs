/*
 * Checks that setup strings follow CurrentUICulture, fall back to English and then to the key
 * itself, and that the Italian, English and German tables define the same set of keys.
 */
extern alias SensorPulseSetup;

using System.Globalization;
using System.Linq;
using SensorPulseSetup::SensorPulse.Setup.Localization;
using Xunit;

namespace SensorPulse.Tests.Setup
{
    public class SetupLocTests
    {
        [Fact]
        public void Get_FollowsTheUiCultureWithEnglishThenTheKeyAsFallbacks()
        {
            // The culture is restored in finally so that a failed assertion does not leave German
            // or French set for later tests.
            var savedCulture = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                Assert.Equal("Weiter", SetupLoc.Get("Setup.Btn.Next"));
                CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
                // French has no table, so lookup falls back to the English text.
                Assert.Equal("Next", SetupLoc.Get("Setup.Btn.Next"));
                Assert.Equal("Setup.Unknown", SetupLoc.Get("Setup.Unknown"));
                // A text whose placeholders don't fit comes back raw.
                Assert.Equal("Setup.{Unknown}", SetupLoc.Format("Setup.{Unknown}", 1));
            }
            finally
            {
                CultureInfo.CurrentUICulture = savedCulture;
            }

            // Both sides are sorted, so the comparison does not depend on the order of the
            // dictionaries.
            var italianKeys = SetupStringTablesItalian.All.Keys.OrderBy(key => key);
            Assert.Equal(italianKeys, SetupStringTablesEnglish.All.Keys.OrderBy(key => key));
            Assert.Equal(italianKeys, SetupStringTablesGerman.All.Keys.OrderBy(key => key));
        }
    }
}
