/*
 * Exposes the active Revit document through operations that each take the UI application and a
 * parameter dictionary and return an anonymous object or dictionary for serialization. Four of
 * them read lists of views, rooms, warnings, and link types and instances. One audits rooms into
 * placement counts, department and level rollups and an issue list. The last runs a list of other
 * operations, looked up through OperationRouter, either as a rolled-back preview or inside one
 * transaction group. Every operation reads the document from ActiveUIDocument, so a document must
 * be active before Execute is called.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetViewsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // Collects every View element except templates, reporting each one's scale and view
            // type as is; the sheet number is null when the view has no SHEET_NUMBER parameter.
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => new {
                    name = v.Name,
                    view_type = v.ViewType.ToString(),
                    id = RevitCompat.IdStr(v.Id),
                    scale = v.Scale,
                    sheet_number = v?.get_Parameter(BuiltInParameter.SHEET_NUMBER)?.AsString()
                }).ToList();

            return new { views, count = views.Count };
        }
    }

    public class GetRoomsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            // Only room instances are taken, with element types excluded. Area is in Revit's
            // internal square feet, so area_m2 multiplies by 0.0929 and rounds to two places, e.g.
            // 100 sq ft gives 9.29. A missing number, name or level becomes an empty string rather
            // than null.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>()
                .Select(r => new {
                    number = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "",
                    name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "",
                    area_sqf = r.Area,
                    area_m2 = Math.Round(r.Area * 0.0929, 2),
                    level_name = r.Level?.Name ?? "",
                    id = RevitCompat.IdStr(r.Id)
                }).ToList();

            return new { rooms, count = rooms.Count };
        }
    }

    public class GetWarningsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // Each warning is flattened into its text, its severity name, and the ids of its
            // failing and additional elements, all converted to strings through RevitCompat.IdStr.
            var warnings = doc.GetWarnings()
                .Select(w => new {
                    message = w.GetDescriptionText(),
                    severity = w.GetSeverity().ToString(),
                    failing_elements = w.GetFailingElements().Select(id => RevitCompat.IdStr(id)).ToList(),
                    additional_elements = w.GetAdditionalElements().Select(id => RevitCompat.IdStr(id)).ToList()
                }).ToList();

            return new { warnings, count = warnings.Count };
        }
    }

    public class GetLinkedModelsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            // Link types and placed link instances are listed separately. is_loaded asks the
            // document whether the type's link is loaded, and has_document is true only when the
            // instance returns a linked Document.
            var linkTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>()
                .Select(lt => new {
                    name = lt.Name,
                    id = RevitCompat.IdStr(lt.Id),
                    is_loaded = RevitLinkType.IsLoaded(doc, lt.Id)
                }).ToList();

            var instances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Select(li => new {
                    name = li.Name,
                    id = RevitCompat.IdStr(li.Id),
                    has_document = li.GetLinkDocument() != null
                }).ToList();

            // count is the number of link types, not instances, so two instances of one linked
            // file give count 1 with two entries under instances.
            return new { link_types = linkTypes, instances = instances, count = linkTypes.Count };
        }
    }

    public class AnalyzeRoomsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // The level name is optional. When it is given, only rooms whose level name matches it
            // exactly, case-sensitive, are considered, and skipped rooms appear in no count.
            string filterLevel = ParameterHelpers.GetString(parameters, "level");

            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Room>().ToList();

            var issues = new List<object>();
            // These counters cover only rooms that pass the level filter. Each room lands in
            // exactly one of placed, unplaced or unbounded, so their sum is the summary total.
            int placed = 0, unplaced = 0, unbounded = 0, missingName = 0, missingNumber = 0;
            // Case-insensitive keys merge departments such as "Admin" and "ADMIN" under whichever
            // spelling is met first.
            var byDeptArea = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var byDeptCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var levelCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var r in rooms)
            {
                string levelName = r.Level != null ? r.Level.Name : "";
                if (!string.IsNullOrEmpty(filterLevel) && levelName != filterLevel) continue;

                string number = GetParam(r, BuiltInParameter.ROOM_NUMBER);
                string name = GetParam(r, BuiltInParameter.ROOM_NAME);
                string dept = GetParam(r, BuiltInParameter.ROOM_DEPARTMENT);
                // Rooms with an empty department are pooled under a single "(no department)"
                // bucket.
                if (string.IsNullOrEmpty(dept)) dept = "(no department)";

                string state;
                // Order matters here: a room with no Location is unplaced even if it has area, one
                // with a location but zero area is unbounded, and only the rest are placed.
                if (r.Location == null) { unplaced++;  state = "unplaced"; }
                else if (r.Area == 0) { unbounded++;  state = "unbounded"; }
                else { placed++;   state = "placed"; }

                if (string.IsNullOrEmpty(name)) missingName++;
                if (string.IsNullOrEmpty(number)) missingNumber++;

                // only placed, real rooms contribute to area / count rollups
                if (state == "placed")
                {
                    // Each room's area is converted and rounded before summing, e.g. 215.3 sq ft ×
                    // 0.092903 = 20.002, which rounds to 20.0. The department total is rounded
                    // again when the department list is built.
                    double a = Math.Round(r.Area * 0.092903, 2);
                    byDeptArea[dept] = (byDeptArea.TryGetValue(dept, out var pa) ? pa : 0) + a;
                    byDeptCount[dept] = (byDeptCount.TryGetValue(dept, out var pc) ? pc : 0) + 1;
                    // Placed rooms without a level are counted under "(none)" in by_level.
                    string lv = string.IsNullOrEmpty(levelName) ? "(none)" : levelName;
                    levelCount[lv] = (levelCount.TryGetValue(lv, out var plc) ? plc : 0) + 1;
                }

                // A room is an issue when it is not placed or lacks a name or number, so one entry
                // can carry several problems through state and the two missing flags.
                if (state != "placed" || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(number))
                {
                    issues.Add(new
                    {
                        id = RevitCompat.IdStr(r.Id),
                        number,
                        name,
                        level = levelName,
                        state,
                        missing_name = string.IsNullOrEmpty(name),
                        missing_number = string.IsNullOrEmpty(number)
                    });
                }
            }

            // Departments are listed in sorted key order, and the area lookup falls back to 0 for
            // a key absent from the area map.
            var byDepartment = byDeptCount.Keys.OrderBy(k => k).Select(k => new
            {
                department = k,
                count = byDeptCount[k],
                area_m2 = Math.Round(byDeptArea.TryGetValue(k, out var a) ? a : 0, 2)
            }).ToList();

            return new
            {
                summary = new
                {
                    total = placed + unplaced + unbounded,
                    placed,
                    unplaced,
                    unbounded,
                    missing_name = missingName,
                    missing_number = missingNumber
                },
                by_department = byDepartment,
                by_level = levelCount,
                issues
            };
        }

        /// <summary>
        /// Reads a built-in parameter as text, turning both a missing parameter and a null value
        /// into "", so callers only need to test IsNullOrEmpty.
        /// </summary>
        private static string GetParam(Element e, BuiltInParameter bip)
        {
            var p = e.get_Parameter(bip);
            return p == null ? "" : (p.AsString() ?? "");
        }
    }

    public class RunPlanOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            // Mode defaults to preview and is lower-cased, so "Commit" commits while any other
            // value, such as "run", only previews.
            string mode = (ParameterHelpers.GetString(parameters, "mode", "preview") ?? "preview").ToLowerInvariant();
            // strict defaults to true and matters only in commit mode, where it decides whether
            // the first failing step rolls everything back.
            bool strict = ParameterHelpers.GetBool(parameters, "strict", true);
            bool commit = mode == "commit";

            var stepDefs = ParameterHelpers.GetFilters(parameters, "steps");
            // An empty or absent steps list stops the plan before anything runs.
            if (stepDefs.Count == 0)
                return new { error = "A 'steps' array is required (each step: { action, parameters })." };

            // Validate + resolve every step up front (also normalizes aliases like "revit_set_parameter").
            var resolved = new List<(string Action, Dictionary<string, object> Params)>();
            // All steps are validated before any of them runs, so a bad action name in the last
            // step aborts the plan with no step executed.
            foreach (var def in stepDefs)
            {
                string action = NormalizeAction(ParameterHelpers.GetString(def, "action"));
                if (string.IsNullOrEmpty(action)) return new { error = "Each step needs an 'action'." };
                // Route is called here only to check the name; any exception it throws is reported
                // as an unknown action.
                try { OperationRouter.Route(action); }
                catch { return new { error = $"Unknown action '{action}' in plan.", hint = "Use a valid Tier-1/Tier-2 action name." }; }

                var stepParams = ExtractParams(def);
                // This overwrites any commit flag the step carried, so a step cannot commit during
                // a preview or hold back during a commit.
                stepParams["commit"] = commit;   // every step follows the plan's mode
                resolved.Add((action, stepParams));
            }

            var stepResults = new List<object>();

            // ---- Preview: dry-run every step, nothing changes, nothing committed ----
            if (!commit)
            {
                // Some steps have no preview and write; the group rolls back whatever they wrote.
                using var dryRun = new TransactionGroup(doc, "ZALLARIA: plan preview");
                // Preview runs every step for real inside the group and ignores strict. An
                // exception from a step becomes that step's error result instead of stopping the
                // loop.
                dryRun.Start();
                for (int i = 0; i < resolved.Count; i++)
                {
                    var (action, stepParams) = resolved[i];
                    object res;
                    try { res = OperationRouter.Route(action).Execute(app, stepParams); }
                    catch (Exception ex) { res = new { error = ex.Message }; }
                    stepResults.Add(new { step = i, action, result = res });
                }
                // Rolling back the group discards whatever the steps wrote, so the document ends
                // as it started even though the results describe the changes that ran.
                dryRun.RollBack();
                return new Dictionary<string, object>
                {
                    ["mode"] = "preview",
                    ["total_steps"] = resolved.Count,
                    ["steps"] = stepResults,
                    ["note"] = "Preview only — " + resolved.Count + " step(s) dry-run, nothing changed. "
                         + "Re-call with mode:'commit' to run the whole job as one undo."
                };
            }

            // ---- Commit: all-or-nothing inside a single TransactionGroup ----
            int executed = 0;
            // rolledBack and failure are set only when a step fails in strict mode. In non-strict
            // mode, failing steps still appear in steps but the group is kept.
            bool rolledBack = false;
            object failure = null;

            using (var group = new TransactionGroup(doc, "ZALLARIA: run plan"))
            {
                group.Start();

                for (int i = 0; i < resolved.Count; i++)
                {
                    var (action, stepParams) = resolved[i];
                    object res;
                    try { res = OperationRouter.Route(action).Execute(app, stepParams); }
                    catch (Exception ex) { res = new { error = ex.Message }; }

                    stepResults.Add(new { step = i, action, result = res });
                    // executed includes the failing step, so a strict failure at step index 2
                    // reports executed 3.
                    executed++;

                    if (HasError(res) && strict)
                    {
                        failure = new { step = i, action, error = ErrorOf(res) };
                        break;   // strict: stop the whole plan on first failure
                    }
                }

                if (failure != null)
                {
                    // Rolling back the group undoes every step already run, not just the failing
                    // one.
                    group.RollBack();
                    rolledBack = true;
                }
                else
                {
                    // Assimilate merges the transactions committed by the steps into one undo
                    // entry named after the group.
                    group.Assimilate();
                }
            }

            return new Dictionary<string, object>
            {
                ["mode"] = "committed",
                ["strict"] = strict,
                ["total_steps"] = resolved.Count,
                ["executed"] = executed,
                ["rolled_back"] = rolledBack,
                ["failed_step"] = failure,
                ["steps"] = stepResults,
                ["note"] = rolledBack
                    ? "A step failed — the ENTIRE job was rolled back (strict mode). Nothing changed. See failed_step."
                    : "Job committed as a single undo."
            };
        }

        // Normalize action names and tolerate the "revit_" prefix LLMs like to add.
        private static string NormalizeAction(string action)
        {
            // Trims spaces and strips one leading "revit_" in any case, e.g. " Revit_set_parameter
            // " becomes "set_parameter". Null or empty input is returned unchanged and then
            // rejected by the caller.
            if (string.IsNullOrEmpty(action)) return action;
            action = action.Trim();
            if (action.StartsWith("revit_", StringComparison.OrdinalIgnoreCase)) action = action.Substring("revit_".Length);
            return action;
        }

        // Pull a step's parameters whether they were given as "parameters" or "params", as a plain dictionary.
        private static Dictionary<string, object> ExtractParams(Dictionary<string, object> step)
        {
            // "parameters" wins over "params". Only JSON object values are read, so any other
            // value type yields an empty dictionary, to which commit is then added.
            if (step.TryGetValue("parameters", out var p) && p is Newtonsoft.Json.Linq.JObject jp)
                return jp.ToObject<Dictionary<string, object>>();
            if (step.TryGetValue("params", out var q) && q is Newtonsoft.Json.Linq.JObject jq)
                return jq.ToObject<Dictionary<string, object>>();
            return new Dictionary<string, object>();
        }

        // True when an op's result signals failure: an "error" (ViewOperations: "Error"), or the element
        // selector's category error, returned as is, whose text stands under "message" beside "recovery".
        private static bool HasError(object res) => ErrorOf(res) != null;

        /// <summary>
        /// Prefers an "error" member. Otherwise "message" counts as the error only when a
        /// "recovery" member is also present, so a plain message alone is not a failure.
        /// </summary>
        private static string ErrorOf(object res)
            => (Member(res, "error") ?? (Member(res, "recovery") != null ? Member(res, "message") : null))?.ToString();

        // Results may be dictionaries or anonymous objects, so both shapes are read, the name in any
        // case. A member set to null counts as absent.
        private static object Member(object res, string name)
        {
            // Dictionaries are searched by key ignoring case; when nothing matches, the default
            // pair is returned and its Value is null.
            if (res is System.Collections.Generic.IDictionary<string, object> d)
                return d.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
            // Other objects are read through a public instance property found ignoring case; a
            // null result or a missing property yields null.
            var prop = res?.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            return prop?.GetValue(res);
        }
    }
}
