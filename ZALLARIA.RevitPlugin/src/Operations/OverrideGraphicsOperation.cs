/*
 * Changes how a selected set of elements is drawn in the active view: it hides them, resets their
 * overrides, makes them halftone, or gives them a colour. ElementSelector chooses the elements and
 * builds the diagnostics. Execute only acts in one transaction when commit is set and something
 * matched. Both preview and commit return the same result dictionary, with "affected" holding the
 * match count in preview mode.
 */
using Autodesk.Revit.DB;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Colours, hides or resets view-specific graphic overrides on a set of
/// elements selected by category and/or a parameter filter.
/// </summary>
public class OverrideGraphicsOperation : IRevitOperation
{
    public object Execute(Autodesk.Revit.UI.UIApplication app,
        Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var view = doc.ActiveView;

        var commit = ParameterHelpers.GetBool(parameters, "commit");
        var maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
        var action = (ParameterHelpers.GetString(parameters, "action", "color") ?? "color").ToLowerInvariant();
        var r = ParameterHelpers.GetInt(parameters, "r", 255);
        var g = ParameterHelpers.GetInt(parameters, "g", 0);
        var b = ParameterHelpers.GetInt(parameters, "b", 0);

        // A selection error is returned unchanged before any transaction opens.
        var selection = ElementSelector.Select(doc, parameters);
        if (selection.Error != null) return selection.Error;
        var matched = selection.Matched;

        var affected = 0;
        if (commit && matched.Count > 0)
        {
            using var t = new Transaction(doc, "ZALLARIA: " + action + " elements");
            t.Start();
            if (action == "hide")
            {
                // Elements that cannot be hidden in this view are left out, so "affected" can be
                // lower than "matched".
                var ids = matched.Where(e => e.CanBeHidden(view)).Select(e => e.Id).ToList();
                if (ids.Count > 0) view.HideElements(ids);
                affected = ids.Count;
            }
            else if (action == "reset")
            {
                // A new OverrideGraphicSettings with nothing set clears each element's
                // view-specific overrides.
                var empty = new OverrideGraphicSettings();
                var ids = matched.Select(e => e.Id).ToList();
                foreach (var id in ids)
                    view.SetElementOverrides(id, empty);
                // Also unhide in case a previous run hid them; only what can be hidden can be unhidden.
                try { view.UnhideElements(matched.Where(e => e.CanBeHidden(view)).Select(e => e.Id).ToList()); } catch { /* none can be hidden */ }
                affected = ids.Count;
            }
            else
            {
                // Any action that is not hide, reset or halftone takes the colour branch, so an
                // unrecognised action still applies colour.
                var settings = new OverrideGraphicSettings();
                if (action == "halftone")
                {
                    settings.SetHalftone(true);
                }
                else
                {
                    // color
                    var solid = OperationHelpers.FindSolidFill(doc);
                    // The (byte) cast keeps only the low 8 bits, so out-of-range values wrap: 300
                    // becomes 44 and -1 becomes 255.
                    var color = new Color((byte)r, (byte)g, (byte)b);
                    settings.SetSurfaceForegroundPatternColor(color);
                    settings.SetProjectionLineColor(color);
                    // Without a solid fill pattern, only the line and pattern colours are set, and
                    // surfaces keep their own pattern.
                    if (solid != null)
                        settings.SetSurfaceForegroundPatternId(solid.Id);
                }
                // One settings object is applied to every matched element, so all of them get the
                // same override.
                foreach (var el in matched)
                {
                    view.SetElementOverrides(el.Id, settings);
                    affected++;
                }
            }
            t.Commit();
        }

        // "sample" is capped at max_results ids, but "matched" and "affected" count the whole
        // selection.
        var result = new Dictionary<string, object?>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["action"] = action,
            ["view"] = view.Name,
            ["matched"] = matched.Count,
            ["affected"] = commit ? affected : matched.Count,
            ["sample"] = matched.Take(maxResults).Select(e => new { id = RevitCompat.IdStr(e.Id) }).ToList(),
        };
        // The colour is reported only when the action string is exactly "color".
        if (action == "color") result["color"] = $"rgb({r},{g},{b})";
        var diag = selection.BuildDiagnostics(doc, matched);
        if (diag != null) result["diagnostics"] = diag;
        if (!commit)
            result["note"] = $"Preview only — {action} would apply to {matched.Count} element(s) in '{view.Name}'. Re-call with commit:true.";
        return result;
    }
}
