using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Family types and how often each is placed. Read‑only.
/// </summary>
/// <remarks>
/// Helps an agent answer "what types do we have, which are unused, what could
/// be purged?" — and provide type‑level context that per‑instance parameter
/// updates can't. Walks types in one ElementId→count pass over instances.
/// Params:
/// <c>category</c> (optional; "Mechanical Equipment", "OST_PipeCurves", "Walls") ·
/// <c>only_unused</c> (bool; default false) ·
/// <c>max_results</c> (int; default 300).
/// </remarks>
public class TypeUsageOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        string? categoryName = ParameterHelpers.GetString(parameters, "category");
        int max = ParameterHelpers.GetInt(parameters, "max_results", 300);
        bool onlyUnused = ParameterHelpers.GetBool(parameters, "only_unused", false);

        // 1) Tally instances per type id (one pass over all non-type elements).
        var counts = new Dictionary<ElementId, int>();
        // One pass over instances gives constant-time lookup per type, instead of one collector
        // per type.
        foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
        {
            var tid = e.GetTypeId();
            // Elements without a type are skipped and never counted.
            if (tid == null || tid == ElementId.InvalidElementId) continue;
            counts[tid] = counts.TryGetValue(tid, out var c) ? c + 1 : 1;
        }

        // 2) Walk types (optionally by category).
        var collector = new FilteredElementCollector(doc).WhereElementIsElementType();
        BuiltInCategory bic = CategoryMapper.Map(categoryName);
        // No category name means all types are walked. A name that is given but doesn't resolve
        // returns an error instead.
        if (bic != BuiltInCategory.INVALID)
            collector = collector.OfCategory(bic);
        else if (!string.IsNullOrEmpty(categoryName))
            return new
            {
                error = $"Could not resolve category '{categoryName}'.",
                available = CategoryMapper.KnownNames().ToList()
            };

        // Types with no category or an empty name are left out of the list and the totals alike.
        var allRows = collector
            .Where(t => t.Category != null && !string.IsNullOrEmpty(t.Name))
            .Select(t => new
            {
                type_name = t.Name,
                family = t is FamilySymbol fs ? fs.FamilyName : "",
                category = t.Category!.Name,
                type_id = RevitCompat.IdStr(t.Id),
                instance_count = counts.TryGetValue(t.Id, out var c) ? c : 0
            })
            .ToList();

        // Counted before the only_unused filter, so totals always describe every type in scope.
        int unused = allRows.Count(t => t.instance_count == 0);
        var filtered = onlyUnused ? allRows.Where(t => t.instance_count == 0) : allRows;

        // Most-used types come first. Ties order by category, then name, so output is stable.
        var rows = filtered
            .OrderByDescending(t => t.instance_count)
            .ThenBy(t => t.category)
            .ThenBy(t => t.type_name)
            .Take(max)
            .ToList();

        // "truncated" compares the filtered total with the rows returned. For example, 450 unused
        // with max 300 gives true.
        return new
        {
            category = bic != BuiltInCategory.INVALID ? categoryName : "all",
            totals = new { types = allRows.Count, used = allRows.Count - unused, unused },
            types = rows,
            truncated = (onlyUnused ? unused : allRows.Count) > rows.Count
        };
    }
}
