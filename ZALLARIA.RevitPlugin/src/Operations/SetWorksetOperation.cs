/*
 * Moves selected elements onto a named user workset in a workshared model. The target name is
 * required and matched case-insensitively; if it is not found, the error lists the available user
 * workset names. Each matched element is either skipped, because its workset parameter is missing
 * or read-only or it is already on the target, or queued with a from/to sample entry. On commit,
 * each queued element is set separately inside one transaction, and any failure is added to the
 * skipped list instead of aborting. Both the sample and skipped lists are truncated to max_results
 * in the result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class SetWorksetOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            if (!doc.IsWorkshared)
                return new { error = "This model is not workshared — worksets do not apply." };

            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            string worksetName = ParameterHelpers.GetString(parameters, "workset");
            if (string.IsNullOrEmpty(worksetName))
                return new { error = "workset (target workset name) is required." };

            // Only user worksets are searched, and the first name that matches ignoring case is
            // the target.
            var target = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .ToWorksets()
                .FirstOrDefault(w => string.Equals(w.Name, worksetName, StringComparison.OrdinalIgnoreCase));
            if (target == null)
                return new
                {
                    error = $"Workset '{worksetName}' not found.",
                    available = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                        .ToWorksets().Select(w => w.Name).ToList(),
                };

            var selection = ElementSelector.Select(doc, parameters);
            if (selection.Error != null) return selection.Error;
            var matched = selection.Matched;

            // sample and skipped are built for every element and only truncated when the result is
            // built; toMove itself is never capped.
            var sample = new List<object>();
            var skipped = new List<object>();
            var toMove = new List<Element>();
            WorksetTable table = doc.GetWorksetTable();

            foreach (var e in matched)
            {
                // ELEM_PARTITION_PARAM is the element's workset parameter; when it is absent or
                // read-only, the workset cannot be set this way.
                Parameter wsParam = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (wsParam == null || wsParam.IsReadOnly)
                {
                    skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = "workset not editable on this element" });
                    continue;
                }

                // If the table lookup returns null, the name becomes "(unknown)", which never
                // equals a real target name, so such elements are queued to move.
                string currentName = table.GetWorkset(e.WorksetId)?.Name ?? "(unknown)";
                // target.Name comes from the workset itself, so an exact comparison is used here
                // even though the request name was matched ignoring case.
                if (currentName == target.Name)
                {
                    skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = "already on this workset" });
                    continue;
                }

                toMove.Add(e);
                sample.Add(new
                {
                    id = RevitCompat.IdStr(e.Id),
                    from_workset = currentName,
                    to_workset = target.Name,
                });
            }

            int affected = 0;
            // Without commit, or with nothing queued, no transaction is opened.
            if (commit && toMove.Count > 0)
            {
                using var t = new Transaction(doc, "ZALLARIA: set workset");
                t.Start();
                foreach (var e in toMove)
                {
                    try
                    {
                        // The parameter is read again inside the transaction; the earlier check
                        // filtered out null and read-only cases.
                        Parameter wsParam = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        // The workset parameter is set to the target workset id's integer value.
                        wsParam.Set(target.Id.IntegerValue);
                        affected++;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one element is recorded and the loop goes on, so the
                        // remaining elements are still moved and committed.
                        skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = ex.Message });
                    }
                }
                t.Commit();
            }

            // affected is the queued count in preview and the count of successful sets on commit,
            // e.g. 5 queued with 1 throwing gives 4, plus one extra skipped entry.
            var result = new Dictionary<string, object>
            {
                ["mode"] = commit ? OperationHelpers.ModeCommitted : OperationHelpers.ModePreview,
                ["workset"] = target.Name,
                ["matched"] = matched.Count,
                ["affected"] = commit ? affected : toMove.Count,
                ["sample"] = sample.Take(maxResults).ToList(),
            };
            // The skipped key is present only when at least one element was skipped.
            if (skipped.Count > 0)
                result["skipped"] = skipped.Take(maxResults).ToList();
            if (!commit)
                result["note"] = $"Preview only — {toMove.Count} element(s) would move to '{target.Name}'. Re-call with commit:true.";
            return result;
        }
    }
}
