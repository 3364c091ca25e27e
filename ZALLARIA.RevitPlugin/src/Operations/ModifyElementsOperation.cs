/*
 * Execute selects elements through ElementSelector and asks PlanChange for one ChangePlan per
 * element, sorting each result into a plan or a skip. A plan holds the before and after text for
 * the preview and an Apply closure. The closures run only on commit, inside a single transaction,
 * and each one resolves its parameter again at that moment. Per-element write errors are collected
 * without aborting the transaction, and the response is assembled from the plan, skip and failure
 * lists.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

// Preview→commit mutator. `parameters.mutation` selects one of:
//   set_parameter | clear_parameter | find_replace | copy_parameter | renumber
// Every mutation resolves its parameters through ParameterResolver by NAME.
// Default is PREVIEW (nothing changes); commit:true wraps the changes in one
// Revit transaction. NEVER writes a parameter the resolver refuses.
//
// Note on length units: `value` (set_parameter) is interpreted in `unit`
// (default "mm" for length-typed parameters).
public class ModifyElementsOperation : IRevitOperation
{
    /// <summary>
    /// Skipped() fills only Skip, which is why Execute takes the element id from the element itself
    /// when it records a skip.
    /// </summary>
    private class ChangePlan
    {
        public string? ElementId;
        public string? ParamName;
        public string? Before;
        public string? After;
        public string? Skip;          // non-null → element skipped (reason)
        public Func<string?>? Apply;  // non-null → applicable; null return = success
        public static ChangePlan Skipped(string reason) => new() { Skip = reason };
    }

    public object Execute(UIApplication app, Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument!.Document;
        // Names are lower-cased, so "Renumber" selects renumber; a missing name means
        // set_parameter.
        var mutation = (parameters.GetString("mutation") ?? "set_parameter").ToLowerInvariant();
        var commit = parameters.GetBool("commit", false);
        var maxResults = parameters.GetInt("max_results", 500);

        var selection = ElementSelector.Select(doc, parameters);
        if (selection.Error != null) return selection.Error;
        var matched = selection.Matched;
        // With no matches, mode still echoes the commit flag, but nothing is planned or written.
        if (matched.Count == 0)
            return new Dictionary<string, object?>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["mutation"] = mutation,
                ["matched"] = 0,
                ["affected"] = 0,
                ["note"] = "No elements matched the selection. Nothing to change.",
                ["diagnostics"] = selection.BuildDiagnostics(doc),
            };

        // Plan first (preview data), mutate second (commit only).
        var plans = new List<ChangePlan>();
        var skipped = new List<object>();

        // renumber is ORDER-sensitive: walk the elements by anchor point
        // (X asc, then Y asc). Other mutations are order-independent, so they
        // keep Revit's internal element order.
        var ordered = mutation == "renumber"
            ? matched.OrderBy(e => OperationHelpers.AnchorPoint(e).X).ThenBy(e => OperationHelpers.AnchorPoint(e).Y).ToList()
            : matched;
        // Read for every mutation but used only by renumber. With start 1, step 2, pad 3 and
        // prefix "D-", the ordered elements get D-001, D-003, D-005.
        var seq = parameters.GetInt("start", 1);
        var step = parameters.GetInt("step", 1);
        var prefix = parameters.GetString("prefix") ?? "";
        var suffix = parameters.GetString("suffix") ?? "";
        var pad = parameters.GetInt("pad", 0);

        foreach (var e in ordered)
        {
            // seq is passed by ref so numbering continues across elements; a renumber skip returns
            // before the increment, so skipped elements use up no number.
            var p = PlanChange(doc, e, mutation, parameters, ref seq, step, prefix, suffix, pad);
            if (p.Skip != null) skipped.Add(new { element_id = RevitCompat.IdStr(e.Id), reason = p.Skip });
            else plans.Add(p);
        }

        int committedOk = 0;
        var failed = new List<object>();
        // A preview never opens a transaction, and a commit opens one only when at least one plan
        // exists.
        if (commit && plans.Count > 0)
        {
            using var tx = new Transaction(doc, "ZALLARIA: " + mutation);
            tx.Start();
            foreach (var p in plans)
            {
                // A failing Apply is recorded and the loop goes on; the transaction still commits,
                // so the other writes stay in the model.
                var err = p.Apply!();   // Apply is non-null when Skip is null
                if (err == null) committedOk++;
                else failed.Add(new { element_id = p.ElementId, reason = err });
            }
            tx.Commit();
        }

        // affected is the plan count in preview but the number of successful writes after a
        // commit.
        var result = new Dictionary<string, object?>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["mutation"] = mutation,
            ["matched"] = matched.Count,
            ["affected"] = commit ? committedOk : plans.Count,
            ["would_skip"] = skipped.Count,
            ["sample"] = plans.Take(maxResults).Select(p => new { element_id = p.ElementId, parameter = p.ParamName, before = p.Before, after = p.After }).ToList()
        };
        // sample and skipped are capped at max_results; failed is not capped.
        if (skipped.Count > 0) result["skipped"] = skipped.Take(maxResults).ToList();
        if (failed.Count > 0) result["failed"] = failed;
        var diag = selection.BuildDiagnostics(doc, matched);
        if (diag != null) result["diagnostics"] = diag;
        if (!commit)
            result["note"] = $"Preview only — {plans.Count} element(s) would change. " +
                             "Re-call with commit:true to apply.";
        return result;
    }

    /// <summary>
    /// Each case resolves the parameter now to decide on a skip and to capture the before text. Its
    /// Apply closure resolves it again by name, so the write works on the element as it is at
    /// commit time.
    /// </summary>
    private ChangePlan PlanChange(
        Document doc, Element e, string mutation, Dictionary<string, object?> p,
        ref int seq, int step, string prefix, string suffix, int pad)
    {
        var paramName = p.GetString("parameter");
        switch (mutation)
        {
            case "set_parameter":
            {
                // After is the input as shown by ProjectedDisplay, not a value read back after
                // writing.
                var probe = ParameterResolver.Resolve(e, doc, paramName);
                if (!probe.Found) return ChangePlan.Skipped($"parameter '{paramName}' not found");
                if (probe.IsReadOnly) return ChangePlan.Skipped($"parameter '{paramName}' is read-only");
                var value = p.GetString("value");
                var unit = p.GetString("unit");
                var before = probe.Display();
                return new ChangePlan
                {
                    ElementId = RevitCompat.IdStr(e.Id),
                    ParamName = paramName,
                    Before = before,
                    After = ProjectedDisplay(probe, value, unit),
                    Apply = () => ParameterResolver.Resolve(e, doc, paramName).TrySet(value, unit)
                };
            }
            case "clear_parameter":
            {
                var probe = ParameterResolver.Resolve(e, doc, paramName);
                if (!probe.Found) return ChangePlan.Skipped($"parameter '{paramName}' not found");
                if (probe.IsReadOnly) return ChangePlan.Skipped($"parameter '{paramName}' is read-only");
                // Parameters that are already empty are skipped and count toward would_skip, not
                // affected.
                if (probe.IsEmpty()) return ChangePlan.Skipped("already empty");
                return new ChangePlan
                {
                    ElementId = RevitCompat.IdStr(e.Id),
                    ParamName = paramName,
                    Before = probe.Display(),
                    After = "(empty)",
                    Apply = () => ParameterResolver.Resolve(e, doc, paramName).TryClear()
                };
            }
            case "find_replace":
            {
                var probe = ParameterResolver.Resolve(e, doc, paramName);
                if (!probe.Found) return ChangePlan.Skipped($"parameter '{paramName}' not found");
                if (probe.IsReadOnly) return ChangePlan.Skipped($"parameter '{paramName}' is read-only");
                // With use_regex, find is a .NET regular expression and every match is replaced;
                // otherwise every occurrence is replaced as plain, case-sensitive text. For
                // example, find "A" with replace "B" turns "Door A1" into "Door B1".
                if (!probe.IsText) return ChangePlan.Skipped("find/replace only applies to text parameters");
                var find = p.GetString("find") ?? "";
                var replace = p.GetString("replace") ?? "";
                var useRegex = p.GetBool("use_regex", false);
                var cur = probe.TextValue();
                string updated;
                try
                {
                    updated = useRegex
                        ? System.Text.RegularExpressions.Regex.Replace(cur, find, replace)
                        : cur.Replace(find, replace);
                }
                catch (Exception ex) { return ChangePlan.Skipped($"regex error: {ex.Message}"); }
                // Elements where nothing changed are skipped and never reach the transaction.
                if (updated == cur) return ChangePlan.Skipped("no match");
                return new ChangePlan
                {
                    ElementId = RevitCompat.IdStr(e.Id),
                    ParamName = paramName,
                    Before = cur,
                    After = updated,
                    Apply = () => ParameterResolver.Resolve(e, doc, paramName).TrySet(updated, null)
                };
            }
            // Only the target is checked for read-only; the source just has to exist. Before and
            // After are display strings, while the commit copies through TryCopyFrom using freshly
            // resolved parameters.
            case "copy_parameter":
            {
                var fromName = p.GetString("from_parameter");
                var src = ParameterResolver.Resolve(e, doc, fromName);
                var target = ParameterResolver.Resolve(e, doc, paramName);
                if (!src.Found) return ChangePlan.Skipped($"source parameter '{fromName}' not found");
                if (!target.Found) return ChangePlan.Skipped($"target parameter '{paramName}' not found");
                if (target.IsReadOnly) return ChangePlan.Skipped($"target parameter '{paramName}' is read-only");
                return new ChangePlan
                {
                    ElementId = RevitCompat.IdStr(e.Id),
                    ParamName = paramName,
                    Before = target.Display(),
                    After = src.Display(),
                    Apply = () => ParameterResolver.Resolve(e, doc, paramName).TryCopyFrom(
                        ParameterResolver.Resolve(e, doc, fromName))
                };
            }
            case "renumber":
            {
                var target = ParameterResolver.Resolve(e, doc, paramName);
                if (!target.Found) return ChangePlan.Skipped($"parameter '{paramName}' not found");
                if (target.IsReadOnly) return ChangePlan.Skipped($"parameter '{paramName}' is read-only");
                var id = seq.ToString();
                // PadLeft only widens: with pad 3, seq 7 becomes "007" but 1234 stays "1234".
                if (pad > 0) id = id.PadLeft(pad, '0');
                var newVal = prefix + id + suffix;
                seq += step;
                var before = target.Display();
                return new ChangePlan
                {
                    ElementId = RevitCompat.IdStr(e.Id),
                    ParamName = paramName,
                    Before = before,
                    After = newVal,
                    Apply = () => ParameterResolver.Resolve(e, doc, paramName).TrySet(newVal, null)
                };
            }
            // An unknown mutation skips every element, so a commit writes nothing and the reason
            // shows up in skipped.
            default:
                return ChangePlan.Skipped($"unknown mutation '{mutation}'");
        }
    }

    // Preview echoes the value as interpreted (length → mm by default)
    // without re-deriving "after" by actually writing.
    private static string? ProjectedDisplay(ResolvedParameter rp, string? value, string? unit)
    {
        // With no unit, "1200" shows as "1200mm"; with unit "m" it shows as "1200m".
        if (rp.Kind == ParamKind.Length)
            return value + (string.IsNullOrEmpty(unit) ? "mm" : unit);
        return value;
    }
}
