/*
 * Unit tests for the rules beneath the style review and the compliance score: name equivalence,
 * font equivalence, the overall score and the style correction lookup. None of them touches a
 * drawing or the backend, so they need no setup or reset.
 */
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>The rules the style review and the compliance score rest on.</summary>
    public class StyleRuleTests
    {
        [Fact]
        public void StyleNamesAreEquivalentAcrossCaseAndSeparatorsButNotWithoutOne()
        {
            Assert.True(StyleNameNormalizer.IsEquivalent("ISO-25", "iso_25"));
            Assert.True(StyleNameNormalizer.IsEquivalent(" ISO 25 ", "ISO - 25"));
            // Removing a separator changes the name: ISO25 differs from ISO-25, and 2.5 differs
            // from 25.
            Assert.False(StyleNameNormalizer.IsEquivalent("ISO25", "ISO-25"));
            Assert.False(StyleNameNormalizer.IsEquivalent("2.5", "25"));
            // Null names and names made only of separators are never equivalent, even to
            // themselves.
            Assert.False(StyleNameNormalizer.IsEquivalent(null, null));
            Assert.False(StyleNameNormalizer.IsEquivalent("-_ ", "-_ "));
        }

        [Fact]
        public void FontsAreEquivalentByFileStemWhateverTheFolderExtensionOrCase()
        {
            Assert.True(StyleFontResolver.IsEquivalent("romans.shx", "ROMANS"));
            Assert.True(StyleFontResolver.IsEquivalent(@"C:\Fonts\romans.shx", "romans.shx"));
            Assert.True(StyleFontResolver.IsEquivalent("Arial", "arial.ttf"));
            // Null and empty both mean no font and match each other, but null does not match a
            // real font.
            Assert.True(StyleFontResolver.IsEquivalent(null, ""));
            Assert.False(StyleFontResolver.IsEquivalent(null, "romans.shx"));
            Assert.False(StyleFontResolver.IsEquivalent("romans.shx", "romanc.shx"));
        }

        [Fact]
        public void OverallIsTheRoundedMeanOfTheScoredCategoriesOnly()
        {
            var report = new ComplianceReport
            {
                Layers = new CategoryScore { Total = 40, Compliant = 30 },
                Naming = new CategoryScore { Total = 10, Compliant = 10 },
                DimStyles = new CategoryScore { Total = 5, Compliant = 0, NotApplicable = true },
                Overrides = null,
            };
            report.CalculateOverall();
            // DimStyles is NotApplicable and Overrides is null, so only Layers at 75% and Naming
            // at 100% count: (75 + 100) / 2 = 87.5, which rounds to 88.
            Assert.Equal(88, report.OverallScore);

            // 25% and 100% average 62.5, which rounds away from zero.
            report.Layers = new CategoryScore { Total = 4, Compliant = 1 };
            report.CalculateOverall();
            Assert.Equal(63, report.OverallScore);

            var unscored = new ComplianceReport { Layers = new CategoryScore { NotApplicable = true } };
            unscored.CalculateOverall();
            // With no scored category, the overall score is 100.
            Assert.Equal(100, unscored.OverallScore);
        }

        [Fact]
        public void StyleCorrectionLookupKeepsTypesApartIgnoresCaseAndKnowsTheUsersOwn()
        {
            var memory = new StyleCorrectionReadResult();
            memory.Items.Add(new StyleCorrectionItem { StyleType = "textstyle", OriginalName = "ROMANS", TargetName = "RAL-ROMANS", Confidence = 100, IsActive = true });
            memory.Items.Add(new StyleCorrectionItem { StyleType = "dimstyle", OriginalName = "DIM-1", TargetName = "RAL-100", Confidence = 80, IsActive = true });
            memory.Items.Add(new StyleCorrectionItem { StyleType = "dimstyle", OriginalName = "DIM-1", TargetName = "RAL-200", Confidence = 100, IsActive = false });
            memory.TextStyleCorrections["ROMANS"] = "RAL-ROMANS";
            // An active row at confidence 100 counts as the user's own. The 80 row is the autofill
            // row, and the inactive 100 row does not count.
            memory.DimStyleCorrections["DIM-1"] = "RAL-100";

            // The lookup ignores case: romans finds ROMANS.
            Assert.True(memory.TryGet("romans", "textstyle", out string target, out bool byUser));
            Assert.Equal("RAL-ROMANS", target);
            Assert.True(byUser);

            // An autofill row is not the user's, even beside an inactive row of the user's.
            Assert.True(memory.TryGet("DIM-1", "dimstyle", out target, out byUser));
            Assert.Equal("RAL-100", target);
            Assert.False(byUser);
            // DimStyles is also keyed without regard to case and carries the same byUser flag.
            Assert.False(memory.DimStyles["dim-1"].byUser);

            // A text style correction is not found under dimstyle, and a miss sets target to null.
            Assert.False(memory.TryGet("ROMANS", "dimstyle", out target, out _));
            Assert.Null(target);
            Assert.False(memory.TryGet(null, "textstyle", out _, out _));
        }
    }
}
