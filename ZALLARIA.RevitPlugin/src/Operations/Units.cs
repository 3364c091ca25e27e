namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Revit's internal unit is decimal feet. Converts user-facing lengths and
/// angles into Revit's internal units.
///
/// <para>Default length unit is <b>mm</b>; an explicit <c>unit</c> overrides it.</para>
/// </summary>
public static class Units
{
    /// <summary>
    /// These are exact definitions: 3000 mm is about 9.843 ft, and InternalToMm of that rounds back
    /// to 3000.
    /// </summary>
    private const double MmPerFoot = 304.8;
    private const double CmPerFoot = 30.48;
    private const double MPerFoot  = 0.3048;
    private const double InPerFoot = 12.0;

    // ---- length ----

    /// <summary>A length (mm by default) → Revit internal feet.</summary>
    public static double LengthToInternal(double value, string unit = "mm")
        => Normalize(unit) switch
        {
            "ft" or "feet" or "foot" => value,
            "in" or "inch" or "inches" => value / InPerFoot,
            "cm" => value / CmPerFoot,
            "m" or "meter" or "meters" or "metre" or "metres" => value / MPerFoot,
            "mm" or "" => value / MmPerFoot,
            _ => value / MmPerFoot,
        };

    // ---- angle ----

    /// <summary>An angle (degrees by default) → radians.</summary>
    public static double AngleToInternal(double value, string unit)
        => Normalize(unit) switch
        {
            "rad" or "radian" or "radians" => value,
            "deg" or "degree" or "degrees" or "" => value * Math.PI / 180.0,
            _ => value * Math.PI / 180.0,
        };

    /// <summary>Feet (Revit internal) → mm for human-readable output. Rounded —
    /// a sub-millimetre float artifact is not a real placement difference.</summary>
    public static double InternalToMm(double feet) => Math.Round(feet * MmPerFoot);

    /// <summary>
    /// Null becomes empty and input is trimmed and lower-cased, so "MM " matches "mm". An unknown
    /// unit is read as mm for lengths or degrees for angles, never as an error.
    /// </summary>
    private static string Normalize(string unit) => (unit ?? string.Empty).Trim().ToLowerInvariant();
}
