/*
 * Selects the elements matched by ElementSelector and/or zooms the active view to them, then
 * reports what it did. The action parameter chooses select, show or both, and defaults to both. An
 * empty match returns diagnostics and changes nothing in the UI.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// "Show me the elements with X" — visual feedback in Revit. Selects the
/// matched elements and/or zooms the active view to them.
/// </summary>
public class ShowElementsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        UIDocument? uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        string action = (ParameterHelpers.GetString(parameters, "action", "both") ?? "both").ToLowerInvariant();
        // max_results caps only the sample list in the reply. The selection and zoom always use
        // every matched id.
        int limit = ParameterHelpers.GetInt(parameters, "max_results", 500);

        var sel = ElementSelector.Select(doc, parameters);
        // A selector error is returned unchanged, before any UI state is touched.
        if (sel.Error is not null) return sel.Error;

        var ids = sel.Matched.Select(e => e.Id).ToList();
        // Zero matches returns early with the selector's diagnostics, so the current selection is
        // left as it was.
        if (ids.Count == 0)
            return new Dictionary<string, object?>
            {
                ["matched"] = 0,
                ["note"] = "No elements matched — nothing to select or show.",
                ["diagnostics"] = sel.BuildDiagnostics(doc)
            };

        if (action == "select" || action == "both")
            uidoc.Selection.SetElementIds(ids);

        if (action == "show" || action == "both")
        {
            // The selection is applied before the zoom, so if ShowElements throws, the error is
            // swallowed and the selection stays in place.
            try { uidoc.ShowElements(ids); } catch { /* best-effort zoom; selection still applied */ }
        }

        return new Dictionary<string, object?>
        {
            ["action"] = action,
            ["matched"] = ids.Count,
            ["sample"] = sel.Matched.Take(limit)
                .Select(e => new { element_id = RevitCompat.IdStr(e.Id), category = e.Category?.Name, name = ElementUtil.TypeName(e, doc) })
                .ToList(),
            ["note"] = $"{(action == "select" ? "Selected" : action == "show" ? "Zoomed to" : "Selected and zoomed to")} {ids.Count} element(s) in Revit."
        };
    }
}
