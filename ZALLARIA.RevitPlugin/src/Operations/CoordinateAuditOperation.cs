/*
 * Reports, without modifying the document, where the active model's internal origin sits in shared
 * coordinates, the project base point and survey point parameters, the names of the project
 * locations, and each link instance's transform. Every length goes through Units.InternalToMm, and
 * every angle is converted from radians to degrees and rounded to four places. Lookups that can
 * throw are wrapped, so a missing location yields null or an empty list instead of failing the
 * whole report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// Read-only coordination-offset audit: reports Revit's internal origin relative to the shared coordinate system (project position of the internal origin) plus each linked model's total offset and rotation.
public class CoordinateAuditOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;

        // Stays null if the active project location cannot be read, because the catch swallows any
        // exception from the lookup.
        object? sharedOrigin = null;
        try
        {
            // Asking for the project position at XYZ.Zero gives the shared east/west, north/south,
            // elevation and angle of the internal origin itself.
            var pos = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
            sharedOrigin = new
            {
                east_west_mm = Units.InternalToMm(pos.EastWest),
                north_south_mm = Units.InternalToMm(pos.NorthSouth),
                elevation_mm = Units.InternalToMm(pos.Elevation),
                true_north_deg = System.Math.Round(pos.Angle * 180.0 / System.Math.PI, 4),
            };
        }
        catch { /* no active location or no project location available */ }

        // Only the project base point includes its angle to true north; the survey point reading
        // leaves that entry out.
        var basePoint = ReadBasePoint(doc, BuiltInCategory.OST_ProjectBasePoint, includeAngle: true);
        var surveyPoint = ReadBasePoint(doc, BuiltInCategory.OST_SharedBasePoint, includeAngle: false);

        var projectLocations = new List<string>();
        // If enumerating the project locations throws, the names collected so far are kept and the
        // rest are dropped.
        try { foreach (ProjectLocation pl in doc.ProjectLocations) projectLocations.Add(pl.Name); } catch { }

        var links = new List<object>();
        foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            // The instance's total transform places link coordinates in the host, so its origin is
            // reported as the link's offset from the host internal origin.
            var t = link.GetTotalTransform();
            // Rotation about Z comes from the transform's X basis vector as atan2(y, x). For
            // example, BasisX (0,1,0) gives 90 degrees and (1,0,0) gives 0.
            double rotDeg = Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180.0 / Math.PI;
            links.Add(new
            {
                name = link.Name,
                loaded = link.GetLinkDocument() != null,
                origin_offset_mm = new
                {
                    east_west = Units.InternalToMm(t.Origin.X),
                    north_south = Units.InternalToMm(t.Origin.Y),
                    elevation = Units.InternalToMm(t.Origin.Z),
                },
                rotation_deg = Math.Round(rotDeg, 4),
            });
        }

        return new Dictionary<string, object?>
        {
            ["internal_origin"] = new { note = "Revit internal origin is the (0,0,0) reference for everything below." },
            ["shared_position_of_internal_origin"] = sharedOrigin,
            ["active_location"] = SafeName(doc),
            ["named_locations"] = projectLocations,
            ["project_base_point"] = basePoint,
            ["survey_point"] = surveyPoint,
            ["links"] = links,
            ["note"] = "Offsets are in mm from Revit's internal origin; true_north_deg is the rotation of project north from true north.",
        };
    }

    private static string? SafeName(Document doc)
    {
        // Returns null instead of throwing when there is no readable active location, matching the
        // guarded lookup in Execute.
        try { return doc.ActiveProjectLocation.Name; } catch { return null; }
    }

    private static object? ReadBasePoint(Document doc, BuiltInCategory bic, bool includeAngle)
    {
        // Takes the first non-type element of the category and returns null when the document has
        // none.
        var bp = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().FirstOrDefault();
        if (bp == null) return null;
        // A missing parameter reads as 0 rather than null, so in the output an absent value looks
        // the same as a real zero offset.
        var result = new Dictionary<string, object?>
        {
            ["east_west_mm"] = Units.InternalToMm(bp.get_Parameter(BuiltInParameter.BASEPOINT_EASTWEST_PARAM)?.AsDouble() ?? 0),
            ["north_south_mm"] = Units.InternalToMm(bp.get_Parameter(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM)?.AsDouble() ?? 0),
            ["elevation_mm"] = Units.InternalToMm(bp.get_Parameter(BuiltInParameter.BASEPOINT_ELEVATION_PARAM)?.AsDouble() ?? 0),
        };
        if (includeAngle)
        {
            // The angle parameter is in radians; for example, 0.5236 rad becomes 30.0 degrees
            // after conversion and rounding.
            double angleRad = bp.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM)?.AsDouble() ?? 0;
            result["angle_to_true_north_deg"] = Math.Round(angleRad * 180.0 / Math.PI, 4);
        }
        return result;
    }
}
