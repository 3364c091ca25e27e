/*
 * Selects elements through ElementSelector and refuses selections larger than the large-operation
 * threshold unless allow_large is set. It reads a capped sample and the selector diagnostics
 * before anything is removed. With commit and a non-empty match, it deletes all matched ids in one
 * transaction and counts the extra ids the deletion also removed. Both modes return the same
 * dictionary shape, and preview mode adds a note.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class DeleteElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            bool allowLarge = ParameterHelpers.GetBool(parameters, "allow_large", false);
            // max_results only caps the sample list; the deletion itself still covers every
            // matched element.
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            var selection = ElementSelector.Select(doc, parameters);
            if (selection.Error != null) return selection.Error;
            var matched = selection.Matched;

            // With the threshold at 500, a match of 501 elements without allow_large returns this
            // error and deletes nothing; exactly 500 goes ahead.
            if (matched.Count > OperationHelpers.LargeOperationThreshold && !allowLarge)
                return new
                {
                    error = $"Refusing to delete {matched.Count} elements (over the {OperationHelpers.LargeOperationThreshold} safety limit).",
                    matched = matched.Count,
                    hint = "If this is intended, re-call with allow_large:true.",
                };

            // The sample and diagnostics are read before the delete: a deleted element can no
            // longer be read.
            var sample = matched.Take(maxResults).Select(e => new
            {
                id = RevitCompat.IdStr(e.Id),
                category = e.Category?.Name ?? "Unknown",
                type = ElementUtil.TypeName(e, doc),
            }).ToList();
            var diagnostics = selection.BuildDiagnostics(doc, matched);

            int deleted = 0;
            int cascaded = 0;
            // An empty match skips the transaction even when commit is set, leaving both counts at
            // 0.
            if (commit && matched.Count > 0)
            {
                using var t = new Transaction(doc, "ZALLARIA: delete elements");
                t.Start();
                var ids = matched.Select(e => e.Id).ToList();
                var removedIds = doc.Delete(ids);
                // This counts the ids requested, not the ids Delete returned; the difference is
                // reported separately below.
                deleted = ids.Count;

                // Delete() cascades to hosted/dependent elements. Report how many
                // went beyond what we asked so the model owner can see the real
                // blast radius instead of just "you deleted N".
                cascaded = Math.Max(0, removedIds.Count - ids.Count);

                t.Commit();
            }

            // Example: 10 matched, and Delete returns 14 ids, gives affected 10 and
            // dependents_also_removed 4; in preview, affected equals matched and dependents stays
            // 0.
            var result = new Dictionary<string, object>
            {
                ["mode"] = commit ? OperationHelpers.ModeCommitted : OperationHelpers.ModePreview,
                ["matched"] = matched.Count,
                ["affected"] = commit ? deleted : matched.Count,
                ["dependents_also_removed"] = cascaded,
                ["sample"] = sample,
            };
            // Diagnostics appear only when the selector produced some.
            if (diagnostics != null) result["diagnostics"] = diagnostics;
            if (!commit)
                result["note"] = $"Preview only — {matched.Count} element(s) would be deleted. Re-call with commit:true.";

            return result;
        }
    }
}
