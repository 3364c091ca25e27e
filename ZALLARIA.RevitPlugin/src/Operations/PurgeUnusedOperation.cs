using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Reports the elements the model lists as unused. With commit:true it deletes them in repeated
    /// passes inside one transaction.
    /// </summary>
    public class PurgeUnusedOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            // Preview is read-only.
            var unusedIds = doc.GetUnusedElements(new HashSet<ElementId>());
            // Ids that no longer resolve to an element are dropped, so purgeable_count can be
            // lower than the number of ids returned.
            var unused = unusedIds
                .Select(id => doc.GetElement(id))
                .Where(e => e != null)
                .ToList();

            // Groups are ordered largest first, so the biggest categories lead the by_category
            // output.
            var byCategory = unused
                .GroupBy(e => e.Category?.Name ?? "(no category)")
                .OrderByDescending(g => g.Count())
                .ToDictionary(g => g.Key, g => g.Count());

            // The sample is read before the purge: a deleted element can no longer be read.
            var sample = unused.Take(maxResults).Select(e => new
            {
                id = RevitCompat.IdStr(e.Id),
                category = e.Category?.Name ?? "(no category)",
                name = e.Name,
            }).ToList();

            int purged = 0;
            string stoppedBy = null;
            if (commit && unused.Count > 0)
            {
                // Purge can cascade (deleting a type can orphan further things),
                // so we delete then re-query for newly unused elements until the
                // model stabilizes — bounded by a pass cap.
                using var t = new Transaction(doc, "ZALLARIA: purge unused");
                t.Start();
                int pass = 0;
                var toPurge = unused.Select(e => e.Id).ToList();
                // Post-increment allows at most 10 Delete calls: the check passes for pass 0
                // through 9 and fails at 10.
                while (toPurge.Count > 0 && pass++ < 10)
                {
                    try
                    {
                        doc.Delete(toPurge);
                        // This adds the ids requested in each pass, not what Delete returned.
                        // Later passes keep adding, so a committed affected count can exceed
                        // purgeable_count.
                        purged += toPurge.Count;
                    }
                    catch (Exception ex)
                    {
                        // The batch hit an element that can't be removed; stop,
                        // commit what the earlier passes removed and say why.
                        stoppedBy = ex.Message;
                        break;
                    }
                    toPurge = doc.GetUnusedElements(new HashSet<ElementId>()).ToList();
                }
                t.Commit();
            }

            var result = new Dictionary<string, object>
            {
                ["mode"] = commit ? OperationHelpers.ModeCommitted : OperationHelpers.ModePreview,
                ["available"] = true,
                ["purgeable_count"] = unused.Count,
                ["affected"] = commit ? purged : unused.Count,
                ["by_category"] = byCategory,
                ["sample"] = sample,
            };
            if (stoppedBy != null)
                result["stopped_early"] = stoppedBy;
            if (!commit)
                result["note"] = $"Preview only — {unused.Count} unused element(s) can be purged. Re-call with commit:true.";
            return result;
        }
    }
}
