using System.Collections.Generic;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Local, offline reading of layer-name tokens (no network, no AI).
    /// </summary>
    public sealed class TokenDictionaryService
    {
        public static TokenDictionaryService Instance { get; } = new TokenDictionaryService();

        private TokenDictionaryService()
        {
        }

        /// <summary>
        /// The discipline that the tokens of a layer name point to, read with DisciplineDetector's
        /// prefix and keyword tables (["WALL", "EXT"] gives Architecture). Null when nothing
        /// matches.
        /// </summary>
        public string InferDisciplineFromTokens(List<string> tokens)
        {
            if (tokens == null || tokens.Count == 0) return null;
            string discipline = DisciplineDetector.InferDiscipline(string.Join("-", tokens));
            return discipline == DisciplineDetector.General ? null : discipline;
        }
    }
}
