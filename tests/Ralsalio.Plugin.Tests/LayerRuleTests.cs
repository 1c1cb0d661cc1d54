/*
 * Checks the two rules the job's memory lookups depend on, with no backend or drawing.
 * LayerNameNormalizer.Normalize trims and lowercases, keeps - and _ distinct, turns null into an
 * empty string and gives the same result when applied twice. CorrectionReadResult.TryGet tries an
 * exact, case-insensitive name before an alias by normalized name. It drops a cache suggestion
 * whose target is rejected but keeps a user correction.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Ralsalio.Plugin.Tests
{
    /// <summary>The rules the layer job's memory lookups rest on.</summary>
    public class LayerRuleTests
    {
        [Fact]
        public void NormalizeTrimsAndLowersAndKeepsSeparators()
        {
            Assert.Equal("a-wall", LayerNameNormalizer.Normalize(" A-Wall "));
            Assert.Equal(LayerNameNormalizer.Normalize("a-wall"), LayerNameNormalizer.Normalize("A-WALL\t"));
            Assert.NotEqual(LayerNameNormalizer.Normalize("A_WALL"), LayerNameNormalizer.Normalize("A-WALL"));
            Assert.Equal("", LayerNameNormalizer.Normalize(null));
            Assert.Equal("a-wall", LayerNameNormalizer.Normalize(LayerNameNormalizer.Normalize(" A-WALL")));
        }

        [Fact]
        public void CorrectionLookupTakesTheExactNameBeforeTheAliasAndDropsRejectedCacheSuggestions()
        {
            // "Wall " and "wall" both normalize to "wall". IsFromDictionary separates user
            // corrections (true) from cache suggestions (false).
            var corrections = new Dictionary<string, LayerMapping>
            {
                ["Wall "] = new LayerMapping { MappedLayer = "A-WALL-EXT", IsFromDictionary = true },
                ["wall"] = new LayerMapping { MappedLayer = "A-WALL", IsFromDictionary = true },
                ["Duct"] = new LayerMapping { MappedLayer = "M-DUCT", IsFromDictionary = false },
                ["Door"] = new LayerMapping { MappedLayer = "A-DOOR", IsFromDictionary = true },
            };
            // The third argument is the set of rejected targets, compared without regard to case.
            var result = new CorrectionReadResult(corrections, null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "M-DUCT", "A-DOOR" });

            // "WALL" is an exact name (without regard to case); its alias "wall" belongs to "Wall ".
            Assert.True(result.TryGet("WALL", out string target, out bool fromExact));
            Assert.Equal(("A-WALL", true), (target, fromExact));
            // " WALL " matches no key exactly, because of its spaces. Normalized it is "wall", and
            // that alias resolves to the entry of "Wall ", giving A-WALL-EXT with fromExact false.
            Assert.True(result.TryGet(" WALL ", out target, out fromExact));
            Assert.Equal(("A-WALL-EXT", false), (target, fromExact));
            // A rejected target drops a cache suggestion, never the user's own correction.
            Assert.False(result.TryGet("Duct", out _, out _));
            Assert.True(result.TryGet("door", out target, out _));
            Assert.Equal("A-DOOR", target);
        }
    }
}
