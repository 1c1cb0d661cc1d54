using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin
{
    public static class UnitConversion
    {
        public static readonly UnitsValue[] SupportedUnits = new UnitsValue[]
        {
            UnitsValue.Millimeters,
            UnitsValue.Centimeters,
            UnitsValue.Meters,
            UnitsValue.Inches,
            UnitsValue.Feet
        };

        /// <summary>
        /// Returns the multiplier from fromUnit to toUnit; unsupported units give 1.0, so values
        /// pass through unconverted. Example: Feet to Inches is 304.8 / 25.4 = 12.
        /// </summary>
        public static double GetFactor(UnitsValue fromUnit, UnitsValue toUnit)
        {
            if (fromUnit == toUnit)
                return 1.0;

            if (!IsSupported(fromUnit) || !IsSupported(toUnit))
                return 1.0;

            double fromUnitMm = ToMillimeters(fromUnit);
            double toUnitMm = ToMillimeters(toUnit);
            // Both sides are in millimetres per unit and never zero, so the division is always
            // defined.
            return fromUnitMm / toUnitMm;
        }

        /// <summary>
        /// Must stay in step with SupportedUnits and the ToMillimeters cases.
        /// </summary>
        public static bool IsSupported(UnitsValue unit)
        {
            return unit == UnitsValue.Millimeters ||
                   unit == UnitsValue.Centimeters ||
                   unit == UnitsValue.Meters ||
                   unit == UnitsValue.Inches ||
                   unit == UnitsValue.Feet;
        }

        public static string ToDisplayName(UnitsValue unit)
        {
            switch (unit)
            {
                case UnitsValue.Millimeters: return "mm";
                case UnitsValue.Centimeters: return "cm";
                case UnitsValue.Meters: return "m";
                case UnitsValue.Inches: return "in";
                case UnitsValue.Feet: return "ft";
                case UnitsValue.Undefined: return "Undefined";
                // Unsupported units show their enum name, which FromDisplayName maps back to
                // Undefined.
                default: return unit.ToString();
            }
        }

        public static UnitsValue FromDisplayName(string name)
        {
            if (string.IsNullOrEmpty(name)) return UnitsValue.Undefined;
            // Matching is case-sensitive, so "MM" gives Undefined.
            switch (name)
            {
                case "mm": return UnitsValue.Millimeters;
                case "cm": return UnitsValue.Centimeters;
                case "m": return UnitsValue.Meters;
                case "in": return UnitsValue.Inches;
                case "ft": return UnitsValue.Feet;
                default: return UnitsValue.Undefined;
            }
        }

        private static double ToMillimeters(UnitsValue unit)
        {
            switch (unit)
            {
                case UnitsValue.Millimeters: return 1.0;
                case UnitsValue.Centimeters: return 10.0;
                case UnitsValue.Meters: return 1000.0;
                case UnitsValue.Inches: return 25.4;
                case UnitsValue.Feet: return 304.8;
                default: return 1.0;
            }
        }
    }
}
