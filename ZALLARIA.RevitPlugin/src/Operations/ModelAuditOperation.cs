/*
 * Runs up to five read-only groups of checks on the active document: warnings, rooms, views,
 * duplicate types and purgeable elements. A "checks" list can narrow them to chosen groups. Each
 * group adds one anonymous finding only when it finds something. Each finding carries the same
 * field names, severity, count, detail, fixable and suggestedOp. Reflection then reads those
 * fields back to build the summary. No transaction is opened, so the model is never changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Runs a battery of read-only model health checks and returns a structured
    /// report — the function-calling "tool" an LLM reaches for when asked "how healthy is
    /// the model?" Every check is read-only; the findings that are fixable say which op
    /// fixes them, so an agent can run the tour end-to-end (find → preview → commit).
    /// </summary>
    public class ModelAuditOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            // Optional: restrict which checks run (e.g. only "warnings" + "rooms").
            var only = ParameterHelpers.GetStringList(parameters, "checks");
            // An empty "checks" list runs every group. Names are compared without regard to case,
            // and an unknown name matches nothing, so ["foo"] runs no checks and reports no
            // issues.
            bool Run(string name) => only.Count == 0
                || only.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));

            var findings = new List<object>();

            if (Run("warnings"))
            {
                var warnings = doc.GetWarnings();
                if (warnings.Count > 0)
                {
                    // Warnings are grouped by description text and the five most frequent are
                    // kept. The finding's count is still the total number of warnings.
                    var grouped = warnings.GroupBy(w => w.GetDescriptionText())
                        .OrderByDescending(g => g.Count()).Take(5)
                        .Select(g => new { description = g.Key, count = g.Count() }).ToList();
                    findings.Add(new
                    {
                        check = "warnings",
                        severity = "warning",
                        count = warnings.Count,
                        detail = new { top = grouped },
                        fixable = false,
                        suggestedOp = "Review with summarize_warnings; most warnings need a modelling decision, not a bulk fix."
                    });
                }
            }

            if (Run("rooms"))
            {
                var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType().Cast<Room>().ToList();
                // A room with no Location is counted as unplaced. noArea counts only placed rooms,
                // so an unplaced room is not also counted as having no area.
                var unplaced = rooms.Count(r => r.Location == null);
                var noArea = rooms.Count(r => r.Location != null && r.Area <= 0);
                var noNumber = rooms.Count(r => string.IsNullOrWhiteSpace(r.Number));
                var noName = rooms.Count(r => string.IsNullOrWhiteSpace(
                    r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()));
                // The finding appears when any of the four counts is above zero, but its count
                // adds only unplaced and no-area rooms. It is marked fixable only when unplaced
                // rooms exist.
                if (unplaced + noArea + noNumber + noName > 0)
                    findings.Add(new
                    {
                        check = "rooms",
                        severity = "warning",
                        count = unplaced + noArea,
                        detail = new { unplaced, no_area = noArea, no_number = noNumber, no_name = noName, total = rooms.Count },
                        fixable = unplaced > 0,
                        suggestedOp = "Use analyze_rooms to get problem-room ids, then delete_elements (unplaced) or modify_elements (fill missing number/name)."
                    });
            }

            if (Run("views"))
            {
                // Views on sheets are gathered from viewports and from schedule sheet instances,
                // so placed schedules are not reported as unplaced.
                var placedViewIds = new HashSet<ElementId>();
                foreach (Viewport v in new FilteredElementCollector(doc).OfClass(typeof(Viewport))) placedViewIds.Add(v.ViewId);
                foreach (ScheduleSheetInstance s in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))) placedViewIds.Add(s.ScheduleId);

                var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && CanBeOnSheet(v.ViewType)).ToList();
                var unplacedV = allViews.Where(v => !placedViewIds.Contains(v.Id)).ToList();
                // The template check covers every candidate view, whether placed on a sheet or
                // not.
                var templateless = allViews.Where(v => v.ViewTemplateId == ElementId.InvalidElementId).ToList();

                if (unplacedV.Count > 0)
                    findings.Add(new
                    {
                        check = "unplaced_views",
                        severity = "info",
                        count = unplacedV.Count,
                        detail = new { sample = unplacedV.Take(10).Select(v => v.Name).ToList() },
                        fixable = false,
                        suggestedOp = "Place wanted views with place_views_on_sheet; others may be working views."
                    });
                if (templateless.Count > 0)
                    findings.Add(new
                    {
                        check = "template_less_views",
                        severity = "info",
                        count = templateless.Count,
                        detail = new { sample = templateless.Take(10).Select(v => v.Name).ToList() },
                        fixable = true,
                        suggestedOp = "Apply a standard with apply_view_template (you must choose the template)."
                    });
            }

            if (Run("duplicate_types"))
            {
                // A duplicate is a category name and type name pair held by more than one type,
                // for example two wall types both named "Generic - 200mm".
                var dupes = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                    .Where(t => t.Category != null && !string.IsNullOrEmpty(t.Name))
                    .GroupBy(t => (cat: t.Category.Name, name: t.Name))
                    .Where(g => g.Count() > 1).ToList();
                if (dupes.Count > 0)
                    findings.Add(new
                    {
                        check = "duplicate_types",
                        severity = "warning",
                        count = dupes.Count,
                        detail = new { sample = dupes.Take(10).Select(g => new { category = g.Key.cat, name = g.Key.name, count = g.Count() }).ToList() },
                        fixable = false,
                        suggestedOp = "Inspect with find_duplicate_types; consolidating types is a manual decision."
                    });
            }

            if (Run("purgeable"))
            {
                var unused = doc.GetUnusedElements(new HashSet<ElementId>());
                // Unlike the other findings, suggestedOp here is a structured op with empty
                // parameters, and detail is empty.
                if (unused.Count > 0)
                    findings.Add(new
                    {
                        check = "purgeable",
                        severity = "info",
                        count = unused.Count,
                        detail = new { },
                        fixable = true,
                        suggestedOp = new
                        {
                            op = "purge_unused",
                            parameters = new { }
                        }
                    });
            }

            // Severity and fixable are read by reflection from the anonymous findings. Every
            // finding above declares both, which the null-forgiving operators and casts rely on; a
            // finding without them would throw here.
            var bySeverity = findings.GroupBy(f => (string)f.GetType().GetProperty("severity")!.GetValue(f)!)
                                     .ToDictionary(g => g.Key, g => g.Count());
            return new Dictionary<string, object?>
            {
                ["summary"] = new { findings = findings.Count, by_severity = bySeverity, fixable = findings.Count(f => (bool)f.GetType().GetProperty("fixable")!.GetValue(f)!) },
                ["findings"] = findings,
                ["note"] = findings.Count == 0
                    ? "No issues found in the audited checks."
                    : "Pair fixable findings with run_plan (preview → confirm → commit) to apply fixes."
            };
        }

        /// <summary>Views that are bookkeeping rather than sheetable: undefined/internal/browser/sheet types.</summary>
        private static bool CanBeOnSheet(ViewType vt)
        {
            // Every view type not listed counts as placeable, so schedules are compared against
            // the schedule ids gathered from sheet instances.
            switch (vt)
            {
                case ViewType.Undefined:
                case ViewType.DrawingSheet:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return false;
                default:
                    return true;
            }
        }
    }
}
