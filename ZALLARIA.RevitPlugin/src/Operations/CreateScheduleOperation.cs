/*
 * Builds a schedule for one category inside a transaction, adds the requested fields, an optional
 * sort and at most one filter, then either rolls back as a preview or commits. The schedule is
 * created first because its definition lists the schedulable fields, and field names are matched
 * against that list without regard to case. A name-to-field-id map is built while fields are
 * added, and the sort and filter look up that map, so both can only refer to fields that were
 * actually added. Unmatched names and skipped filters are reported in the result rather than
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// Creates a schedule (ViewSchedule) for a category with chosen fields, optional sort, and a single simple filter. Preview by default — the ViewSchedule is only created when commit:true.
public class CreateScheduleOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit");
        string? categoryHint = ParameterHelpers.GetString(parameters, "category");
        string? name = ParameterHelpers.GetString(parameters, "name");
        var fields = ParameterHelpers.GetStringList(parameters, "fields");
        string? sortBy = ParameterHelpers.GetString(parameters, "sort_by");

        var bic = CategoryMapper.Map(categoryHint);
        // CategoryMapper yields INVALID for an unrecognized hint, and the error then lists the
        // known names.
        if (bic == BuiltInCategory.INVALID) return new { error = $"Could not resolve category '{categoryHint}'.", known_examples = CategoryMapper.KnownNames().ToList() };
        Category? cat = Category.GetCategory(doc, bic);
        if (cat == null) return new { error = $"Category '{categoryHint}' is not available in this document." };

        var filters = ParameterHelpers.GetFilters(parameters, "filter");
        // Only the first filter entry is read and any others are ignored; its op defaults to
        // "equals" and is lowercased.
        var filter = filters.FirstOrDefault();
        string? filterField = null, filterOp = null, filterValue = null;
        if (filter != null)
        {
            filterField = ParameterHelpers.GetString(filter, "field");
            filterOp = (ParameterHelpers.GetString(filter, "op", "equals") ?? "equals").ToLowerInvariant();
            filterValue = ParameterHelpers.GetString(filter, "value");
        }

        using var tx = new Transaction(doc, "ZALLARIA: create schedule");
        tx.Start();
        ViewSchedule schedule;
        try
        {
            schedule = ViewSchedule.CreateSchedule(doc, cat.Id);
        }
        catch (Exception ex)
        {
            // A creation failure is rolled back before returning, so the started transaction is
            // not left open.
            tx.RollBack();
            return new { error = "Could not create schedule: " + ex.Message };
        }
        var def = schedule.Definition;

        var available = new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);
        foreach (var sf in def.GetSchedulableFields())
        {
            string fname = sf.GetName(doc);
            // Only the first field of a given name, ignoring case, is kept, so duplicate display
            // names map to the earliest schedulable field.
            if (!string.IsNullOrEmpty(fname) && !available.ContainsKey(fname)) available[fname] = sf;
        }

        // When no fields are requested, DefaultFields picks from the available names.
        var requested = fields.Count > 0 ? fields : DefaultFields(available.Keys);
        var fieldIdMap = new Dictionary<string, ScheduleFieldId>(StringComparer.OrdinalIgnoreCase);
        var applied = new List<string>();
        var unmatched = new List<string>();
        foreach (var fname in requested)
        {
            if (available.TryGetValue(fname, out var sf))
            {
                var added = def.AddField(sf);
                fieldIdMap[fname] = added.FieldId;
                applied.Add(fname);
            }
            else unmatched.Add(fname);
        }

        // sort_by must name a field that was added; otherwise no sort is applied and the result
        // gives no notice of it.
        if (!string.IsNullOrEmpty(sortBy) && fieldIdMap.TryGetValue(sortBy!, out var sortId))
            def.AddSortGroupField(new ScheduleSortGroupField(sortId));

        string? filterNote = null;
        if (!string.IsNullOrEmpty(filterField))
        {
            if (fieldIdMap.TryGetValue(filterField!, out var filterId))
            {
                // Exceptions from BuildFilter or AddFilter become filter_note instead of ending
                // the operation.
                try { def.AddFilter(BuildFilter(filterId, filterOp, filterValue)); }
                catch (Exception ex) { filterNote = "filter skipped: " + ex.Message; }
            }
            else filterNote = $"filter skipped: '{filterField}' must be one of the schedule's fields";
        }

        if (!commit)
        {
            // The preview runs every step and then rolls back, so the matched and unmatched lists
            // come from real matching without keeping a schedule.
            tx.RollBack();
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview", ["category"] = categoryHint, ["fields_matched"] = applied,
                ["fields_unmatched"] = unmatched, ["available_fields"] = available.Keys.OrderBy(k => k).ToList(),
                ["sort_by"] = sortBy, ["filter_note"] = filterNote,
                ["note"] = "Preview only — would create this schedule. Pick field names from available_fields. Re-call with commit:true.",
            };
        }

        if (!string.IsNullOrEmpty(name))
        {
            // Renaming happens only on commit. If the assignment fails, the generated name stays,
            // and the Name returned below shows which name took effect.
            try { schedule.Name = name!; } catch { /* name may already exist; keep auto name */ }
        }
        tx.Commit();
        return new Dictionary<string, object?>
        {
            ["mode"] = "committed", ["element_id"] = schedule.Id.IdStr(), ["name"] = schedule.Name,
            ["category"] = categoryHint, ["fields"] = applied, ["fields_unmatched"] = unmatched, ["filter_note"] = filterNote,
        };
    }

    /// <summary>
    /// Returns the preferred names present in the schedule, in preferred order. If none are
    /// present, it returns the first six names as enumerated. For example, available {Area, Count,
    /// Level} gives [Level, Count].
    /// </summary>
    private static List<string> DefaultFields(IEnumerable<string> available)
    {
        var avail = new HashSet<string>(available, StringComparer.OrdinalIgnoreCase);
        string[] preferred = { "Mark", "Family and Type", "Type", "Family", "Type Mark", "Level", "Count", "Comments" };
        var pick = preferred.Where(p => avail.Contains(p)).ToList();
        if (pick.Count == 0) pick = available.Take(6).ToList();
        return pick;
    }

    private static ScheduleFilter BuildFilter(ScheduleFieldId fieldId, string? op, string? value)
    {
        // An unknown or missing op falls back to Equal; for example, "greater" maps to GreaterThan
        // and "between" maps to Equal. A null value becomes an empty string.
        var type = (op ?? "equals").ToLowerInvariant() switch
        {
            "not_equals" => ScheduleFilterType.NotEqual,
            "contains" => ScheduleFilterType.Contains,
            "begins_with" => ScheduleFilterType.BeginsWith,
            "greater" => ScheduleFilterType.GreaterThan,
            "less" => ScheduleFilterType.LessThan,
            _ => ScheduleFilterType.Equal,
        };
        return new ScheduleFilter(fieldId, type, value ?? "");
    }
}
