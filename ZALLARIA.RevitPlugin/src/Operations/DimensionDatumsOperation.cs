/*
 * Adds one chained dimension to the active view, across either straight grids or levels. For
 * grids, it keeps the straight grids (filtered by name if asked) that run parallel to the first
 * one and orders them across their shared direction. It then draws the dimension line past the
 * farthest grid end by the offset. For levels, it orders them by elevation and runs a vertical
 * line offset sideways from the view origin. Both paths share the same sequence: preview unless
 * commit is set, then one transaction, with any Revit exception returned as an error object.
 */
using Autodesk.Revit.DB;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Creates a chained dimension through all grids or levels along an offset
/// from the geometry.
/// </summary>
public class DimensionDatumsOperation : IRevitOperation
{
    public object Execute(Autodesk.Revit.UI.UIApplication app,
        Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var view = doc.ActiveView;

        var commit = ParameterHelpers.GetBool(parameters, "commit");
        // Any target other than "levels", including unknown values, goes down the grid path.
        var target = (ParameterHelpers.GetString(parameters, "target", "grids") ?? "grids").ToLowerInvariant();
        var offsetMm = ParameterHelpers.GetDouble(parameters, "offset", 3000);
        var offsetI = Units.LengthToInternal(offsetMm);
        var names = ParameterHelpers.GetStringList(parameters, "names");

        if (target == "levels")
            return DimensionLevels(doc, view, names, offsetI, commit);

        // Only straight grids are kept, since the later casts to Line and the direction maths need
        // a line. An empty names list means every straight grid.
        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
            .Where(g => g.Curve is Line)
            .Where(g => names.Count == 0 || names.Any(n => string.Equals(n, g.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (grids.Count < 2)
            return new { error = "Need at least 2 straight grids to dimension. (Arc grids are not supported here.)" };

        // Parallel grids all share one direction; the dimension line crosses
        // them beyond their ends and spans every grid.
        var dir0 = ((Line)grids[0].Curve).Direction.Normalize();
        // The absolute dot product accepts grids pointing either way. Directions (1,0,0) and
        // (-1,0,0) give |−1| = 1, so they pass, while a grid at 5° gives about 0.9962, misses the
        // 1e-3 tolerance, and is quietly dropped.
        var parallel = grids.Where(g =>
            Math.Abs(Math.Abs(((Line)g.Curve).Direction.Normalize().DotProduct(dir0)) - 1) < 1e-3).ToList();
        if (parallel.Count < 2)
            return new { error = "Could not find 2+ parallel grids to dimension together." };

        var along = ((Line)parallel[0].Curve).Direction.Normalize();
        // Z cross the grid direction gives the horizontal perpendicular. For a grid along +X this
        // is +Y, and sorting the start points' Y values orders the grids side by side.
        var perp = XYZ.BasisZ.CrossProduct(along).Normalize();

        // Order the grids across their shared direction
        var ordered = parallel.OrderBy(g => ((Line)g.Curve).GetEndPoint(0).DotProduct(perp)).ToList();

        // The dimension line sits past the grids' farthest end along their
        // shared direction, by the offset.
        var endsAlong = parallel.Max(g => ((Line)g.Curve) is var l
            ? Math.Max(l.GetEndPoint(0).DotProduct(along), l.GetEndPoint(1).DotProduct(along))
            : 0.0);
        // endsAlong is the largest projection of any end onto the shared direction, so the
        // dimension clears every grid by at least the offset.
        var dimAlong = endsAlong + offsetI;

        // Slides a grid's start point along the shared direction until its projection equals
        // dimAlong. With end0·along = 10 and dimAlong = 25, the point moves 15 units, so all
        // located points lie on one line across the grids.
        XYZ Locate(Grid g)
        {
            var end0 = ((Line)g.Curve).GetEndPoint(0);
            return end0 + along * (dimAlong - end0.DotProduct(along));
        }

        if (!commit)
            return new
            {
                mode = "preview", target = "grids", count = ordered.Count,
                grids = ordered.Select(g => g.Name).ToList(),
                note = $"Preview only — would dimension {ordered.Count} grids in '{view.Name}'. Re-call with commit:true.",
            };

        try
        {
            Autodesk.Revit.DB.Dimension? dim;
            using (var t = new Transaction(doc, "ZALLARIA: dimension grids"))
            {
                t.Start();
                var refs = new ReferenceArray();
                foreach (var g in ordered) refs.Append(new Reference(g));
                // Only the first and last grids fix the line's ends; the references for all
                // ordered grids give the intermediate segments of the chain.
                var line = Line.CreateBound(Locate(ordered.First()), Locate(ordered.Last()));
                dim = doc.Create.NewDimension(view, line, refs);
                t.Commit();
            }
            return new
            {
                mode = "committed",
                target = "grids",
                count = ordered.Count,
                dimension_id = dim != null ? RevitCompat.IdStr(dim.Id) : null,
                grids = ordered.Select(g => g.Name).ToList(),
            };
        }
        catch (Exception ex)
        {
            // Anything thrown while creating the dimension, for example in an unsuitable view, is
            // turned into this error object. The uncommitted transaction is disposed.
            return new { error = "Could not create the grid dimension: " + ex.Message,
                         hint = "The active view must be a plan view containing these grids." };
        }
    }

    /// <summary>
    /// Elevation/section dimensions reference levels by their elevation along
    /// the view's vertical axis, not by curve direction — so levels are
    /// ordered and dimensioned on elevation rather than a shared horizontal.
    /// </summary>
    private object DimensionLevels(Document doc, View view, List<string> names,
        double offset, bool commit)
    {
        // Sorting by elevation makes the first and last entries the lowest and highest levels,
        // which bound the dimension line. Name matching is case-insensitive, and an empty list
        // takes all levels.
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .Where(l => names.Count == 0 || names.Any(n => string.Equals(n, l.Name, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(l => l.Elevation)
            .ToList();
        if (levels.Count < 2)
            return new { error = "Need at least 2 levels to dimension." };

        if (!commit)
            return new
            {
                mode = "preview", target = "levels", count = levels.Count,
                levels = levels.Select(l => l.Name).ToList(),
                note = $"Preview only — would dimension {levels.Count} levels in '{view.Name}'. " +
                       "The active view must be an elevation or section. Re-call with commit:true.",
            };

        try
        {
            // Build the line from the view's own basis so the dimension string
            // runs along its vertical (up) axis, offset horizontally.
            var right = view.RightDirection;
            var basePt = view.Origin;
            // X and Y come from the view origin shifted by the offset along the view's right
            // direction, and Z is the level elevation. For a right direction of (0,1,0) and offset
            // 5, every point sits 5 units in +Y from the origin.
            XYZ Locate(double elev) => new XYZ(
                basePt.X + right.X * offset, basePt.Y + right.Y * offset, elev);

            Autodesk.Revit.DB.Dimension? dim;
            using (var t = new Transaction(doc, "ZALLARIA: dimension levels"))
            {
                t.Start();
                var refs = new ReferenceArray();
                foreach (var l in levels) refs.Append(new Reference(l));
                var line = Line.CreateBound(Locate(levels.First().Elevation), Locate(levels.Last().Elevation));
                dim = doc.Create.NewDimension(view, line, refs);
                t.Commit();
            }
            return new
            {
                mode = "committed",
                target = "levels",
                count = levels.Count,
                dimension_id = dim != null ? RevitCompat.IdStr(dim.Id) : null,
                levels = levels.Select(l => l.Name).ToList(),
            };
        }
        catch (Exception ex)
        {
            return new { error = "Could not create the level dimension: " + ex.Message,
                         hint = "The active view must be an elevation or section showing these levels." };
        }
    }
}
