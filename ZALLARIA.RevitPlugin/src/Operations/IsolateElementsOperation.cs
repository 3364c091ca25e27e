/*
 * Hides or isolates selected elements in the active view, or clears the view's temporary
 * hide/isolate with mode 'reset'. Without commit:true every path only describes what it would do;
 * with it, the change runs in one named transaction. Elements come from ElementSelector, whose
 * error is passed back unchanged. permanent:true turns the temporary state into permanent hiding
 * in that same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALLARIA.Shared.Helpers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Temporarily hide or isolate elements in the active view — "show only the
    /// walls and columns", "hide all furniture on level 2", or 'reset' to restore
    /// the view. Transaction-backed; returns a preview unless commit:true. Temporary
    /// hide/isolate never modifies the model itself... unless permanent:true converts
    /// it to permanent hiding, also preview-gated.
    /// </summary>
    public class IsolateElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            bool commit = ParameterHelpers.GetBool(parameters, "commit");
            // The mode is lower-cased. Only 'reset' and 'hide' are checked by name, so any other
            // value, including the default, ends up isolating.
            string mode = (ParameterHelpers.GetString(parameters, "mode", "isolate") ?? "isolate").ToLowerInvariant();
            bool permanent = ParameterHelpers.GetBool(parameters, "permanent");
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            // Reset returns before selection runs, so it needs no selector parameters and ignores
            // 'permanent'.
            if (mode == "reset")
            {
                if (!commit) return new Dictionary<string, object>
                {
                    ["mode"] = "preview", ["note"] = $"Preview only — would clear temporary hide/isolate in '{view.Name}'. Re-call with commit:true."
                };
                using (Transaction t = new Transaction(doc, "ZALLARIA: reset temporary view"))
                {
                    t.Start();
                    // This clears temporary hide/isolate for the whole view, including state that
                    // this operation did not create.
                    view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                    t.Commit();
                }
                return new Dictionary<string, object> { ["mode"] = "committed", ["view"] = view.Name, ["reset"] = true };
            }

            SelectionResult selection = ElementSelector.Select(doc, parameters);
            if (selection.Error != null) return selection.Error;
            List<ElementId> ids = selection.Matched.Select(e => e.Id).ToList();
            // An empty match returns an error before the preview, so no transaction is ever opened
            // with an empty id list.
            if (ids.Count == 0) return new { error = $"No elements selected to {mode}." };

            if (!commit) return new Dictionary<string, object>
            {
                ["mode"] = "preview",
                ["action"] = mode,
                ["permanent"] = permanent,
                ["view"] = view.Name,
                ["matched"] = ids.Count,
                ["sample"] = selection.Matched.Take(maxResults).Select(e => new { id = RevitCompat.IdStr(e.Id) }).ToList(),
                ["note"] = $"Preview only — would {mode} {ids.Count} element(s) in '{view.Name}'" + (permanent ? " (permanently)." : " (temporarily).") + " Re-call with commit:true."
            };

            using (Transaction t = new Transaction(doc, "ZALLARIA: " + mode + " elements"))
            {
                t.Start();
                // Only an exact 'hide' hides; every other mode reaching here isolates.
                if (mode == "hide") view.HideElementsTemporary(ids);
                else view.IsolateElementsTemporary(ids);
                // The conversion runs after the temporary call in the same transaction, so the
                // state just applied is what becomes permanent.
                if (permanent) view.ConvertTemporaryHideIsolateToPermanent();
                t.Commit();
            }
            return new Dictionary<string, object>
            {
                ["mode"] = "committed", ["action"] = mode, ["permanent"] = permanent,
                ["view"] = view.Name, ["affected"] = ids.Count
            };
        }
    }
}
