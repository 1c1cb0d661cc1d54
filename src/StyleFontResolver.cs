using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Ralsalio.Plugin
{
    /// <summary>
    /// Compares and applies text style fonts. A font is named either by its file ("romans.shx",
    /// "arial.ttf") or, for TrueType, by its typeface ("Arial"), which is what TextStyleReader
    /// reports when a style has one.
    /// </summary>
    public static class StyleFontResolver
    {
        private static readonly string[] FontExtensions = { ".shx", ".ttf", ".ttc", ".otf" };
        private static readonly string[] TrueTypeExtensions = { ".ttf", ".ttc", ".otf" };

        /// <summary>
        /// True when both name the same font: each name is trimmed, reduced to its file name
        /// (any folder dropped), stripped of a font extension (.shx, .ttf, .ttc, .otf) and
        /// compared without regard to case. So "romans.shx", "ROMANS" and "C:\Fonts\romans.shx"
        /// are equivalent, and so are "Arial" and "arial.ttf". Null and "" mean no font: two
        /// missing fonts are equivalent, a missing and a named font are not. A typeface whose
        /// name differs from its file ("Times New Roman", "times.ttf") is not recognized.
        /// </summary>
        public static bool IsEquivalent(string fontA, string fontB)
        {
            return string.Equals(Stem(fontA), Stem(fontB), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the style's font. A name ending in .shx (or another non-TrueType extension) is
        /// a compiled shape font: FileName takes it, BigFontFileName takes bigFont (or ""), and
        /// the TrueType typeface is cleared so the shape font is the one used. A .ttf/.ttc/.otf
        /// name is a TrueType file: FileName takes it and the typeface and big font are cleared.
        /// A name without extension is a TrueType typeface: Font takes it (regular, default
        /// character set) and the big font is cleared, since big fonts only go with shape fonts.
        /// A null or empty font leaves the style unchanged.
        /// </summary>
        public static void ApplyTo(TextStyleTableRecord rec, string font, string bigFont)
        {
            if (rec == null || string.IsNullOrWhiteSpace(font)) return;
            string name = font.Trim();
            string ext = Path.GetExtension(name);

            if (string.IsNullOrEmpty(ext))
            {
                rec.Font = new FontDescriptor(name, false, false, 0, 0);
                rec.BigFontFileName = "";
            }
            else if (Array.Exists(TrueTypeExtensions, e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
            {
                rec.Font = new FontDescriptor("", false, false, 0, 0);
                rec.FileName = name;
                rec.BigFontFileName = "";
            }
            else
            {
                rec.Font = new FontDescriptor("", false, false, 0, 0);
                rec.FileName = name;
                rec.BigFontFileName = bigFont?.Trim() ?? "";
            }
        }

        private static string Stem(string font)
        {
            if (string.IsNullOrWhiteSpace(font)) return "";
            string name = font.Trim();
            int slash = name.LastIndexOfAny(new[] { '\\', '/' });
            if (slash >= 0) name = name.Substring(slash + 1);
            foreach (var ext in FontExtensions)
            {
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - ext.Length);
            }
            return name;
        }
    }
}
