/*
 * Reads the schedule views of the active Revit document. One operation lists them with their
 * visible field names, and the other finds one schedule by id or name and returns its body cells
 * as rows of text. Both skip view templates and title block revision schedules. Both report ids
 * through RevitCompat.IdStr, so an id from the listing can be passed back as schedule_id.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class ListSchedulesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.IsTitleblockRevisionSchedule)
                .Select(vs => {
                    var def = vs.Definition;
                    var fields = new System.Collections.Generic.List<string>();
                    if (def != null)
                        for (int i = 0; i < def.GetFieldCount(); i++)
                        {
                            // Hidden fields are left out, and fields that throw when read are
                            // skipped silently, so fields lists only what shows in the schedule.
                            try { var f = def.GetField(i); if (!f.IsHidden) fields.Add(f.GetName()); } catch { }
                        }
                    return new {
                        name = vs.Name,
                        id = RevitCompat.IdStr(vs.Id),
                        category = vs.Category != null ? vs.Category.Name : "",
                        is_itemized = def != null && def.IsItemized,
                        fields = fields
                    };
                })
                .OrderBy(s => s.name)
                .ToList();

            return new { schedules, count = schedules.Count };
        }
    }

    public class ReadScheduleOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            string name = ParameterHelpers.GetString(parameters, "schedule_name");
            string idStr = ParameterHelpers.GetString(parameters, "schedule_id");
            // Up to 200 body rows are returned unless max_rows says otherwise.
            int maxRows = ParameterHelpers.GetInt(parameters, "max_rows", 200);

            // Resolve the schedule: by id first, else exact name, else contains.
            var all = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.IsTitleblockRevisionSchedule)
                .ToList();

            ViewSchedule target = null;
            // Lookup order is string id, then exact name ignoring case, then the first name
            // containing the text. For example, "door" finds "Door Schedule" when no schedule is
            // named exactly "door".
            if (!string.IsNullOrEmpty(idStr))
                target = all.FirstOrDefault(vs => RevitCompat.IdStr(vs.Id) == idStr);
            if (target == null && !string.IsNullOrEmpty(name))
                target = all.FirstOrDefault(vs => string.Equals(vs.Name, name, System.StringComparison.OrdinalIgnoreCase))
                      ?? all.FirstOrDefault(vs => vs.Name.IndexOf(name ?? "", System.StringComparison.OrdinalIgnoreCase) >= 0);

            // When nothing matches, the error lists every available schedule name, sorted, so the
            // caller can retry with a valid one.
            if (target == null)
                return new { error = "Schedule not found: '" + (name ?? idStr) + "'.",
                             available = all.Select(vs => vs.Name).OrderBy(n => n).ToList() };

            // Only the body section is read. Its first row and column numbers are kept as offsets
            // because its indexing need not start at zero.
            var sectionData = target.GetTableData().GetSectionData(SectionType.Body);
            int firstRow = sectionData.FirstRowNumber;
            int firstCol = sectionData.FirstColumnNumber;
            int totalRows = sectionData.NumberOfRows;
            int totalCols = sectionData.NumberOfColumns;

            var headers = new System.Collections.Generic.List<string>();
            var def = target.Definition;
            // Headers come from visible fields, using the column heading when set and the field
            // name otherwise; fields that throw are skipped.
            for (int i = 0; i < def.GetFieldCount(); i++)
            {
                try
                {
                    var f = def.GetField(i);
                    if (!f.IsHidden)
                        headers.Add(string.IsNullOrEmpty(f.ColumnHeading) ? f.GetName() : f.ColumnHeading);
                }
                catch { }
            }

            var rows = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
            // Rows are capped; for example, 350 body rows with the default limit give 200 rows and
            // truncated true.
            int take = System.Math.Min(totalRows, maxRows);
            for (int r = 0; r < take; r++)
            {
                var row = new System.Collections.Generic.List<string>();
                for (int c = 0; c < totalCols; c++)
                {
                    // Cells are addressed by offsetting from the section's first row and column. A
                    // cell that throws is returned as "", so each row keeps totalCols entries.
                    try { row.Add(target.GetCellText(SectionType.Body, firstRow + r, firstCol + c)); }
                    catch { row.Add(""); }
                }
                rows.Add(row);
            }

            return new {
                name = target.Name,
                id = RevitCompat.IdStr(target.Id),
                category = target.Category != null ? target.Category.Name : "",
                headers,
                rows,
                total_rows = totalRows,
                returned_rows = rows.Count,
                truncated = totalRows > take
            };
        }
    }
}
