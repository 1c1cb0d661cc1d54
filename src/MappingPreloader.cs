/*
 * Groups four lookup collections into one mutable result object, nested in a static class that has
 * no other members; each collection starts empty and matches keys ignoring case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralsalio.Plugin
{
    public static class MappingPreloader
    {
        public class PreloadResult
        {
            public Dictionary<string, string> Corrections
            {
                get => _corrections;
                set => _corrections = value;
            }
            public Dictionary<string, (string, int)> AiCache
            {
                get => _aiCache;
                set => _aiCache = value;
            }
            public HashSet<string> RejectedTargets
            {
                get => _rejectedTargets;
                set => _rejectedTargets = value;
            }
            public Dictionary<string, (string, string, float)> OrgVocabulary
            {
                get => _orgVocabulary;
                set => _orgVocabulary = value;
            }
            /// <summary>
            /// Only these initial instances get the case-insensitive comparer; a collection
            /// assigned through a setter keeps whatever comparer it was built with, so "Foo" and
            /// "foo" may then become distinct keys.
            /// </summary>
            private Dictionary<string, string> _corrections = new(StringComparer.OrdinalIgnoreCase);
            private Dictionary<string, (string, int)> _aiCache = new(StringComparer.OrdinalIgnoreCase);
            private HashSet<string> _rejectedTargets = new(StringComparer.OrdinalIgnoreCase);
            private Dictionary<string, (string, string, float)> _orgVocabulary = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
