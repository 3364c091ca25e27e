using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Who created / last edited an element, and its checkout status.
/// </summary>
/// <remarks>
/// Answers the "who changed this thing?" question. Requires the model
/// to be a workshared project. On a non-workshared model the API has nothing
/// to read — we return a clear error up front.
///
/// Params: <c>element_ids</c> (required: string[]).
/// </remarks>
public class GetElementProvenanceOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;

        // This is checked before any ids are read, since the worksharing calls need a workshared
        // model.
        if (!doc.IsWorkshared)
            return new { success = false, error = "This model is not workshared — no authorship data available." };

        var ids = ParameterHelpers.GetStringList(parameters, "element_ids");
        if (ids.Count == 0)
            return new { error = "Provide element_ids (one or more element id strings)." };

        var results = new List<object>();
        foreach (var raw in ids)
        {
            // Unparsable ids are skipped with no result row, so results can be shorter than
            // element_ids.
            if (!int.TryParse(raw, out var rawId)) continue;
            var eid = RevitCompat.MakeId(rawId);
            var elem = doc.GetElement(eid);
            if (elem == null) { results.Add(new { element_id = raw, error = "not found" }); continue; }

            // Each element has its own try block, so one failing lookup still leaves rows for the
            // rest.
            try
            {
                var info = WorksharingUtils.GetWorksharingTooltipInfo(doc, eid);
                var status = WorksharingUtils.GetCheckoutStatus(doc, eid);
                results.Add(new
                {
                    element_id = raw,
                    category = elem.Category?.Name ?? "",
                    name = elem.Name,
                    creator = info.Creator,
                    last_changed_by = info.LastChangedBy,
                    owner = string.IsNullOrEmpty(info.Owner) ? "(none)" : info.Owner,
                    checkout_status = status.ToString()
                });
            }
            catch (Exception ex)
            {
                results.Add(new { element_id = raw, error = ex.Message });
            }
        }
        // success is true even if every row carries an error.
        return new { success = true, results };
    }
}
