using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Take tabular data the AGENT already read (an Excel sheet it opened itself,
    /// a CSV, a schedule dump) and push it into the model: for each row, find the
    /// elements whose key_parameter matches the row's key and
    /// set the named parameters.
    ///
    /// Division of labour, deliberately: the agent reads the file (it has native
    /// file tools); Revit owns the writes (transactions, family safety, scoping).
    /// The tool itself never opens a file — anything else is a per-user-machine
    /// dependency (Excel COM, ODBC, a manifest entry) that doesn't travel to the
    /// next project. Keep it that way.
    ///
    ///   {"key_parameter":"Mark",
    ///    "rows":[{"key":"OF-001","updates":{"IfcExportAs":"IfcFurnishingElement","Comments":"Lit+damp 2026"}},
    ///            {"key":"OF-002","updates":{"IfcExportAs":"IfcFurnishingElement"}}],
    ///    "category":"furniture"}                       ← optional narrowing, preview
    ///                                                    then "commit":true
    ///
    /// key_parameter accepts the same family-aware names as find_elements /
    /// batch_update_parameters (Excel column headers are routinely Revit parameter
    /// names, so resolve by those). A row whose key matches NO element is reported,
    /// not silently skipped — a wrong key column shows up as unmatched rows, which
    /// is exactly the signal you need in a 200-row file.
    ///
    /// One transaction for the whole file; the returned count is changes APPLIED.
    /// </summary>
    public class ApplyExternalDataOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;

            // Without commit:true nothing is written; the same matching runs and the queued
            // changes come back as a preview.
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            string category = ParameterHelpers.GetString(parameters, "category", null);

            string keyParam = ParameterHelpers.GetString(parameters, "key_parameter", null);
            if (string.IsNullOrEmpty(keyParam))
                return new { error = "key_parameter is required (the parameter that matches rows to elements, e.g. 'Mark')." };

            List<Dictionary<string, object>> rows = ParameterHelpers.GetFilters(parameters, "rows");
            if (rows.Count == 0)
                return new { error = "A non-empty 'rows' array is required (each: { key, updates:{param:value} })." };

            // One pass: gather candidates keyed by their family-resolved key value.
            BuiltInCategory bic = CategoryMapper.Map(category);
            var col = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            if (bic != BuiltInCategory.INVALID) col = col.OfCategory(bic);

            // Keys compare case-insensitively. Several elements can share one key (for example a
            // duplicated Mark), and every element in the bucket gets that row's updates.
            var byKey = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element e in col.ToElements())
            {
                ResolvedParameter rp = ParameterResolver.Resolve(e, doc, keyParam);
                if (!rp.Found) continue;
                // Elements with no key parameter or a blank key never enter the map, so no row can
                // reach them.
                string k = (rp.Display() ?? "").Trim();
                if (k.Length == 0) continue;
                if (!byKey.TryGetValue(k, out List<Element> bucket))
                    byKey[k] = bucket = new List<Element>();
                bucket.Add(e);
            }

            var changes = new List<ChangeRow>();
            var skipped = new List<object>();        // parameter not found / read-only
            var unmatchedKeys = new List<string>();

            foreach (var row in rows)
            {
                string key = (ParameterHelpers.GetString(row, "key", null) ?? "").Trim();
                // A blank-key row is dropped here. It is not listed as unmatched, and it still
                // counts in matched_rows, which is rows_in minus unmatched keys.
                if (key.Length == 0) continue;
                // Two rows with the same key both queue changes. They are applied in row order, so
                // the later row's value is what remains.
                if (!byKey.TryGetValue(key, out List<Element> targets))
                {
                    unmatchedKeys.Add(key);
                    continue;
                }

                // A row whose "updates" is missing or not a JSON object still counts as matched
                // but queues no changes.
                var updates = ExtractUpdates(row);
                foreach (Element e in targets)
                {
                    foreach (var kv in updates)
                    {
                        ResolvedParameter rp = ParameterResolver.Resolve(e, doc, kv.Key);
                        if (!rp.Found)
                        { skipped.Add(new { key, element_id = RevitCompat.IdStr(e.Id), param = kv.Key, reason = "parameter not found" }); continue; }
                        if (rp.IsReadOnly)
                        { skipped.Add(new { key, element_id = RevitCompat.IdStr(e.Id), param = kv.Key, reason = "read-only" }); continue; }

                        // Before is read now, at preview time. At commit it reflects the value
                        // before any earlier change in this same call.
                        changes.Add(new ChangeRow
                        {
                            Key = key,
                            ElementId = RevitCompat.IdStr(e.Id),
                            Param = kv.Key,
                            Before = rp.Display(),
                            After = kv.Value,
                            // Apply re-resolves at set time (the earlier read handle
                            // may be stale once a transaction is open)
                            Apply = () => ParameterResolver.Resolve(doc.GetElement(e.Id), doc, kv.Key).TrySet(kv.Value, null)
                        });
                    }
                }
            }

            int applied = 0;
            var failures = new List<object>();
            // Nothing is queued, so no transaction is opened and applied stays 0.
            if (commit && changes.Count > 0)
            {
                using (var tx = new Transaction(doc, "ZALLARIA: apply external data"))
                {
                    tx.Start();
                    foreach (var c in changes)
                    {
                        string err = c.Apply();
                        if (err == null) applied++;
                        else failures.Add(new { c.key_field, c.ElementId, c.Param, error = err });
                    }
                    // This commits even when some changes failed. Successful sets persist, and the
                    // failures are reported under "failed".
                    tx.Commit();
                }
            }

            // In commit mode "changes" means changes applied; in preview it means changes queued.
            var result = new Dictionary<string, object>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["rows_in"] = rows.Count,
                ["matched_rows"] = rows.Count - unmatchedKeys.Count,
                ["changes"] = commit ? applied : changes.Count,
                ["unmatched_keys"] = unmatchedKeys.Take(maxResults).ToList(),
                ["sample"] = changes.Take(maxResults).Select(p => new { key = p.Key, p.ElementId, p.Param, p.Before, p.After }).ToList()
            };
            // Skipped and unmatched lists are capped at max_results, but "failed" is never
            // truncated.
            if (skipped.Count > 0) result["skipped"] = skipped.Take(maxResults).ToList();
            if (commit && failures.Count > 0) result["failed"] = failures;
            if (!commit)
                result["note"] = $"Preview only — {changes.Count} change(s) across " +
                                 $"{rows.Count - unmatchedKeys.Count} matched row(s); {unmatchedKeys.Count} key(s) unmatched. " +
                                 "Re-call with commit:true.";
            return result;
        }

        /// <summary>
        /// Each update value is kept as its JSON string form; parameter names are used as given.
        /// </summary>
        private static Dictionary<string, string> ExtractUpdates(Dictionary<string, object> row)
        {
            var updates = new Dictionary<string, string>();
            if (row.TryGetValue("updates", out object u) && u is JObject jo)
                foreach (var prop in jo.Properties())
                    updates[prop.Name] = prop.Value?.ToString();
            return updates;
        }

        private class ChangeRow
        {
            public string Key;
            public string ElementId;
            public string Param;
            public string Before;
            public string After;
            public Func<string> Apply;
            /// <summary>
            /// Failure records pick up this name, so they carry "key_field" where the sample uses
            /// "key".
            /// </summary>
            public string key_field => Key;
        }
    }
}
