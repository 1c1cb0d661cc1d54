// Plain stand-in for AutoCAD's .NET API (AutoCAD is a CAD host program that can't be had here):
// the value types of Autodesk.AutoCAD.Colors, .Geometry and .GraphicsInterface that the plug-in uses.
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>How a <see cref="Color"/> is given.</summary>
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        LayerOff = 198,
        LayerFrozen = 199,
        None = 200,
    }

    /// <summary>
    /// An immutable colour: ByLayer, ByBlock, an AutoCAD Color Index (1..255) or a true colour (RGB).
    /// </summary>
    public sealed class Color
    {
        private readonly short _index;
        private readonly byte _r, _g, _b;

        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method;
            _index = index;
            _r = r; _g = g; _b = b;
        }

        /// <summary>
        /// ByAci takes 0..256 (0 gives ByBlock, 256 gives ByLayer) and throws for any other index;
        /// ByLayer and ByBlock ignore the index.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            switch (colorMethod)
            {
                case ColorMethod.ByLayer: return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
                case ColorMethod.ByBlock: return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
                case ColorMethod.ByAci:
                    if (colorIndex < 0 || colorIndex > 256)
                        throw new ArgumentOutOfRangeException(nameof(colorIndex), colorIndex, "eInvalidInput: ACI index must be 0..256");
                    if (colorIndex == 0) return FromColorIndex(ColorMethod.ByBlock, 0);
                    if (colorIndex == 256) return FromColorIndex(ColorMethod.ByLayer, 256);
                    var rgb = AciPalette[colorIndex];
                    return new Color(ColorMethod.ByAci, colorIndex, rgb.r, rgb.g, rgb.b);
                default:
                    throw new ArgumentException("eInvalidInput: unsupported color method " + colorMethod, nameof(colorMethod));
            }
        }

        public static Color FromRgb(byte red, byte green, byte blue)
            => new Color(ColorMethod.ByColor, NearestAci(red, green, blue), red, green, blue);

        public ColorMethod ColorMethod { get; }

        /// <summary>The ACI index: 256 ByLayer, 0 ByBlock, and for a true colour the nearest ACI colour.</summary>
        public short ColorIndex => _index;

        public byte Red => _r;
        public byte Green => _g;
        public byte Blue => _b;

        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;

        public override bool Equals(object obj)
            => obj is Color c && c.ColorMethod == ColorMethod && c._index == _index && c._r == _r && c._g == _g && c._b == _b;

        public override int GetHashCode() => HashCode.Combine(ColorMethod, _index, _r, _g, _b);

        /// <summary>"BYLAYER", "BYBLOCK", the ACI number, or "r,g,b" for a true colour.</summary>
        public override string ToString()
            => ColorMethod switch
            {
                ColorMethod.ByLayer => "BYLAYER",
                ColorMethod.ByBlock => "BYBLOCK",
                ColorMethod.ByColor => $"{_r},{_g},{_b}",
                _ => _index.ToString(),
            };

        // The ACI palette: 1..9 named colours, 10..249 24 hues in steps of 15 degrees with five
        // shades each (even: full saturation, odd: half), 250..255 greys.
        private static readonly (byte r, byte g, byte b)[] AciPalette = BuildPalette();

        private static (byte, byte, byte)[] BuildPalette()
        {
            var p = new (byte, byte, byte)[256];
            p[1] = (255, 0, 0); p[2] = (255, 255, 0); p[3] = (0, 255, 0); p[4] = (0, 255, 255);
            p[5] = (0, 0, 255); p[6] = (255, 0, 255); p[7] = (255, 255, 255); p[8] = (128, 128, 128); p[9] = (192, 192, 192);
            double[] values = { 1.0, 0.8, 0.6, 0.5, 0.3 };
            for (int i = 10; i <= 249; i++)
            {
                double h = (i / 10 - 1) * 15.0, v = values[(i % 10) / 2], s = i % 2 == 0 ? 1.0 : 0.5;
                double c = v * s, x = c * (1 - Math.Abs(h / 60.0 % 2 - 1)), m = v - c;
                (double r, double g, double b) = h < 60 ? (c, x, 0.0) : h < 120 ? (x, c, 0.0) : h < 180 ? (0.0, c, x)
                    : h < 240 ? (0.0, x, c) : h < 300 ? (x, 0.0, c) : (c, 0.0, x);
                p[i] = ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
            }
            byte[] greys = { 51, 91, 132, 173, 214, 255 };
            for (int i = 0; i < 6; i++) p[250 + i] = (greys[i], greys[i], greys[i]);
            return p;
        }

        private static short NearestAci(byte r, byte g, byte b)
        {
            short best = 7;
            int bestDist = int.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var c = AciPalette[i];
                int d = (c.r - r) * (c.r - r) + (c.g - g) * (c.g - g) + (c.b - b) * (c.b - b);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }
    }

    public enum TransparencyMethod
    {
        ByLayer = 0,
        ByBlock = 1,
        ByAlpha = 2,
        ErrorValue = 3,
    }

    /// <summary>Transparency of an entity or layer; <c>new Transparency()</c> is ByLayer.</summary>
    public struct Transparency
    {
        private readonly byte _alpha;
        private readonly TransparencyMethod _method;

        /// <summary>By alpha: 255 is opaque, 0 fully clear.</summary>
        public Transparency(byte alpha)
        {
            _alpha = alpha;
            _method = TransparencyMethod.ByAlpha;
        }

        public Transparency(TransparencyMethod method)
        {
            _alpha = 0;
            _method = method;
        }

        public byte Alpha => _alpha;
        public TransparencyMethod TransparencyMethod => _method;
        public bool IsByLayer => _method == TransparencyMethod.ByLayer;
        public bool IsByBlock => _method == TransparencyMethod.ByBlock;
        public bool IsByAlpha => _method == TransparencyMethod.ByAlpha;

        public override string ToString() => IsByAlpha ? _alpha.ToString() : _method.ToString();
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>A point in 3D space.</summary>
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => $"({X},{Y},{Z})";
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>The TrueType font of a text style; an empty TypeFace means a shape (SHX) font is used.</summary>
    public struct FontDescriptor
    {
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
            Bold = bold;
            Italic = italic;
            CharacterSet = characterSet;
            PitchAndFamily = pitchAndFamily;
        }

        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
        public int CharacterSet { get; }
        public int PitchAndFamily { get; }
    }
}
