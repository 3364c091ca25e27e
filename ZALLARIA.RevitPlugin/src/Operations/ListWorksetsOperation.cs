using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Enumerates user-created worksets with ownership, open/editable state, and
/// the count of elements assigned to each.
/// </summary>
/// <remarks>
/// Useful for "what's on the MEP workset?" or "who owns the structural
/// workset?" Returns an error on non-workshared models.
/// </remarks>
public class ListWorksetsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        if (!doc.IsWorkshared)
            return new { success = false, error = "This model is not workshared — no worksets." };

        // Only user worksets are listed. Family, view and standard worksets are excluded.
        var rows = new FilteredWorksetCollector(doc)
            .OfKind(WorksetKind.UserWorkset)
            .Select(ws =>
            {
                int count = 0;
                try
                {
                    // One collector runs per workset. If it throws, the count stays 0, which looks
                    // the same as an empty workset.
                    count = new FilteredElementCollector(doc)
                        .WherePasses(new ElementWorksetFilter(ws.Id))
                        .GetElementCount();
                }
                catch { /* count stays 0 */ }

                return new
                {
                    name = ws.Name,
                    id = ws.Id.IntegerValue,
                    is_open = ws.IsOpen,
                    is_editable = ws.IsEditable,
                    owner = string.IsNullOrEmpty(ws.Owner) ? "(none)" : ws.Owner,
                    element_count = count
                };
            })
            .OrderBy(w => w.name)
            .ToList();

        return new { success = true, worksets = rows, total = rows.Count };
    }
}
