using Autodesk.AutoCAD.DatabaseServices;

namespace Ralsalio.Plugin;

/// <summary>
/// Optional extra conversion applied alongside style remapping (size
/// conversion and DIMSCALE sync).
/// </summary>
public sealed class StyleApplyOptions
{
    public UnitsValue CurrentDrawingUnit { get; set; }
    public bool IsUnitOverridden { get; set; }
    /// <summary>
    /// When this is false, SizeFactor is 1.0 and ConvertSize returns values unchanged.
    /// </summary>
    public bool ConvertSizes { get; set; }
    public UnitsValue ConvertFromUnit { get; set; } = UnitsValue.Millimeters;
    public bool ApplyDimScale { get; set; }
    /// <summary>
    /// Zero or a negative value means there is no usable scale: HasDrawingScale is false.
    /// </summary>
    public double DimScaleValue { get; set; }

    /// <summary>True when the drawing has a usable DIMSCALE to sync.</summary>
    public bool HasDrawingScale => DimScaleValue > 0;

    /// <summary>Drawing-unit / convert-from-unit size factor, 1.0 when size conversion is off or either unit is unsupported.</summary>
    public double SizeFactor
        => ConvertSizes && UnitConversion.IsSupported(ConvertFromUnit) && UnitConversion.IsSupported(CurrentDrawingUnit)
            ? UnitConversion.GetFactor(ConvertFromUnit, CurrentDrawingUnit)
            : 1.0;

    /// <summary>Scales a size by <see cref="SizeFactor"/>.</summary>
    public double ConvertSize(double value) => value * SizeFactor;
}
