/*
 * Compares, category by category, how many model-category element instances the active document
 * and a resolved Revit link contain. The link is resolved from the "link" parameter through
 * LinkUtil, and both documents go through the same CountByCategory tally so their keys match by
 * category name. The two tallies are merged over the union of names and returned sorted by name,
 * once as all rows and once filtered to rows whose counts differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations;

/// Reconciliation: per-category element count comparison between the active model and a loaded link.
public class CompareModelsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var textHint = Shared.Helpers.ParameterHelpers.GetString(parameters, "link");
        var link = LinkUtil.Resolve(doc, textHint);
        // There are two separate failures: no matching link instance, or a link instance whose
        // document is not loaded (GetLinkDocument returns null); both return the loaded link
        // names.
        if (link == null) return new { error = "No Revit link found.", available_links = LinkUtil.LoadedLinkNames(doc) };
        var linkDoc = link.GetLinkDocument();
        if (linkDoc == null) return new { error = $"Link '{link.Name}' is not loaded.", available_links = LinkUtil.LoadedLinkNames(doc) };

        Dictionary<string, int> hostCounts = CountByCategory(doc);
        Dictionary<string, int> linkCounts = CountByCategory(linkDoc);

        // The union keeps categories that appear in only one document, and the missing side counts
        // as 0: 3 doors in the host and none in the link gives host 3, link 0, delta 3.
        var allCats = hostCounts.Keys.Union(linkCounts.Keys).OrderBy(c => c);
        var rows = allCats.Select(c => {
            int h = hostCounts.TryGetValue(c, out var hv) ? hv : 0;
            int l = linkCounts.TryGetValue(c, out var lv) ? lv : 0;
            return new { category = c, host = h, link = l, delta = h - l };
        }).Where(r => r.delta != 0 || r.host > 0 || r.link > 0).ToList();

        return new Dictionary<string, object?>
        {
            ["host"] = doc.Title, ["link"] = link.Name,
            ["differences"] = rows.Where(r => r.delta != 0).ToList(),
            ["all_categories"] = rows,
        };
    }

    /// <summary>
    /// Counts only instances (element types are excluded) whose category is a model category,
    /// grouped by category display name.
    /// </summary>
    private static Dictionary<string, int> CountByCategory(Document d) =>
        new FilteredElementCollector(d).WhereElementIsNotElementType()
            .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model)
            .GroupBy(e => e.Category.Name).ToDictionary(g => g.Key, g => g.Count());
}
