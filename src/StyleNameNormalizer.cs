using System;
using System.Text;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Decides whether two text or dimension style names name the same style.
    /// </summary>
    public static class StyleNameNormalizer
    {
        /// <summary>
        /// True when the names are equal after each is normalized: case is ignored, every run of
        /// white space, '-' and '_' inside the name counts as one separator, and such runs at
        /// either end are dropped. So "ISO-25", "iso_25", " ISO 25 " and "ISO - 25" are
        /// equivalent, while "ISO25" and "ISO-25" are not (a separator is not the same as none),
        /// nor are "2.5" and "25" ('.' is kept as it is part of numbers). A null name, or one
        /// made only of white space and separators, is equivalent to nothing, not even to itself.
        /// </summary>
        public static bool IsEquivalent(string a, string b)
        {
            if (a == null || b == null) return false;
            string na = Normalize(a);
            return na.Length > 0 && string.Equals(na, Normalize(b), StringComparison.Ordinal);
        }

        private static string Normalize(string name)
        {
            var sb = new StringBuilder(name.Length);
            bool pendingSeparator = false;
            foreach (char c in name)
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == '_')
                {
                    pendingSeparator = true;
                    continue;
                }
                if (pendingSeparator && sb.Length > 0)
                {
                    sb.Append(' ');
                }
                pendingSeparator = false;
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
