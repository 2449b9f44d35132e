/*
 * Checks frequency text parsing, the CSV translation provider, and its use through the
 * TranslationManager singleton.
 */
using ETS.Base.Utils;
using ETS.Translate;
using System;
using System.Linq;
using Xunit;

namespace SolsaRel.Tests
{
    public class TextTests
    {
        [Fact]
        public void FrequencyTextWithUnitsGivesHertz()
        {
            double hz;
            Assert.True(ConvertUtils.FreqToDouble("1.5 MHz", out hz));
            Assert.Equal(1500000, hz);
            // The unit may follow the number with or without a space, and text without a number
            // fails.
            Assert.True(ConvertUtils.FreqToDouble("900k", out hz));
            Assert.Equal(900000, hz);
            Assert.False(ConvertUtils.FreqToDouble("fast", out hz));
        }

        [Fact]
        public void ShippedTranslationsAreFoundByLanguage()
        {
            // Translation CSV files are read from the test's base directory, so they must be
            // deployed beside the test assembly.
            var provider = new CsvTranslationProvider(AppDomain.CurrentDomain.BaseDirectory);
            var german = provider.Languages.Single(ci => ci.TwoLetterISOLanguageName == "de");
            Assert.Equal("Maximum", provider.Translate("Max", german));
            // A key with no entry comes back unchanged.
            Assert.Equal("Unknown", provider.Translate("Unknown", german));

            TranslationManager.Instance.TranslationProvider = provider;
            Assert.Same(german, TranslationManager.Instance.FindCultureInfo("de"));
        }
    }
}
