/*
 * Creates one Revit duct between two millimetre points, or returns a preview of it without
 * touching the model unless commit is true. Execute resolves a level, a mechanical system type and
 * a duct type, each with a first-available fallback, then reads the endpoints. Any piece it cannot
 * resolve comes back as an error object instead of an exception. The commit path creates the duct
 * and sets an optional diameter inside one transaction. BuilderHelpers holds the shared point
 * parsing, closed-loop building and case-insensitive type lookup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class CreateDuctOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);

        // A named level that does not resolve falls back to the level with the lowest elevation.
        // For example, with levels at 0, 3000 and -2500, it picks the one at -2500.
        Level? level = OperationHelpers.ResolveLevel(doc, ParameterHelpers.GetString(parameters, "level"))
            ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).FirstOrDefault();
        if (level is null) return new { error = "No level available." };

        MechanicalSystemType? sysType = ResolveSystemType(doc, ParameterHelpers.GetString(parameters, "system_type"));
        if (sysType is null) return new { error = "No mechanical system type found — is this an MEP/HVAC model?" };
        DuctType? ductType = BuilderHelpers.ResolveByName<DuctType>(doc, ParameterHelpers.GetString(parameters, "type_name"));
        if (ductType is null) return new { error = "No duct type available." };

        XYZ? start = BuilderHelpers.Pt(parameters, "start");
        XYZ? end = BuilderHelpers.Pt(parameters, "end");
        if (start is null || end is null) return new { error = "Provide 'start' and 'end' points {x,y,z} in mm." };
        // The diameter is only used when it is positive (see the Set call below), so zero or a
        // negative value keeps the duct type's own size.
        double diameter = ParameterHelpers.GetDouble(parameters, "diameter_mm");

        // Preview returns before any transaction starts, so the document is never modified on this
        // path.
        if (!commit) return CreateLevelsOperation.Preview("ducts", new() { new {
            system = sysType.Name, type = ductType.Name, level = level.Name, diameter_mm = diameter } });

        using var t = new Transaction(doc, "ZALLARIA: create duct");
        t.Start();
        var duct = Duct.Create(doc, sysType.Id, ductType.Id, level.Id, start, end);
        // The millimetre value is converted to internal length units. The null-conditional skips
        // the set when the new duct has no diameter parameter.
        if (diameter > 0) duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM)?.Set(Units.LengthToInternal(diameter, "mm"));
        t.Commit();
        return CreateLevelsOperation.Committed("ducts", new() { new {
            element_id = RevitCompat.IdStr(duct.Id), type = sysType.Name, curve_type = ductType.Name } });
    }

    /// <summary>
    /// Matches a case-insensitive substring and returns the first hit in collector order, so
    /// "supply" matches "Supply Air". An empty or unmatched name falls back to the first system
    /// type. The result is null only when the model has none.
    /// </summary>
    private static MechanicalSystemType? ResolveSystemType(Document doc, string? name)
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>().ToList();
        if (!string.IsNullOrEmpty(name))
        {
            var m = all.FirstOrDefault(s => s.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (m != null) return m;
        }
        return all.FirstOrDefault();
    }
}

/// <summary>Shared geometry/type/unit helpers for the element builders.</summary>
internal static class BuilderHelpers
{
    /// <summary>
    /// Closes the polygon by pairing the last point with the first through the modulo. Three points
    /// give three lines: 0→1, 1→2 and 2→0. The x and y values are millimetres converted here, while
    /// z is used as given and must already be in internal units.
    /// </summary>
    public static CurveLoop? BuildLoop(List<Dictionary<string, object>> pts, double z)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            var a = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(p, "x"), "mm"),
                            Units.LengthToInternal(ParameterHelpers.GetDouble(p, "y"), "mm"), z);
            var b = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(q, "x"), "mm"),
                            Units.LengthToInternal(ParameterHelpers.GetDouble(q, "y"), "mm"), z);
            loop.Append(Line.CreateBound(a, b));
        }
        return loop;
    }

    /// <summary>
    /// Only a JSON object value is accepted. A missing key, a null dictionary or any other value
    /// shape returns null, and each coordinate is converted from millimetres.
    /// </summary>
    public static XYZ? Pt(Dictionary<string, object>? p, string key)
    {
        if (p == null || !p.TryGetValue(key, out var v) || v is not Newtonsoft.Json.Linq.JObject jo) return null;
        var d = jo.ToObject<Dictionary<string, object>>()!;
        return new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(d, "x"), "mm"),
                       Units.LengthToInternal(ParameterHelpers.GetDouble(d, "y"), "mm"),
                       Units.LengthToInternal(ParameterHelpers.GetDouble(d, "z"), "mm"));
    }

    /// <summary>
    /// Uses the same rule as ResolveSystemType: the first case-insensitive substring match,
    /// otherwise the first element of type T, or null when there is none.
    /// </summary>
    public static T? ResolveByName<T>(Document doc, string? name) where T : ElementType
    {
        var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();
        if (!string.IsNullOrEmpty(name))
        {
            var m = all.FirstOrDefault(t => t.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (m != null) return m;
        }
        return all.FirstOrDefault();
    }
}
