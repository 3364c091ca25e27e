/*
 * Builds a room-area report from rooms with positive area, optionally limited to one level. It
 * groups the rooms by department and by level and converts Revit's internal square feet to square
 * metres. An optional target list is read into a case-insensitive lookup, and each department row
 * carries its target and variance when a key matches. Departments are sorted by largest achieved
 * area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALLARIA.Shared.Helpers;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Rentable-area / programme report grouped by department or level, with variance
    /// against an optional target list — backs "rentable area report by department
    /// (m²) and net-to-gross".
    /// </summary>
    public class AreaProgramOperation : IRevitOperation
    {
        /// <summary>
        /// Room.Area is in square feet, so every sum is multiplied by this before rounding; for
        /// example, 1000 ft² becomes 92.90 m².
        /// </summary>
        private const double SqFtToM2 = 0.092903;

        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            string levelName = ParameterHelpers.GetString(parameters, "level");

            // Rooms reporting zero area are dropped here, so they add no empty rows and don't
            // count toward total_rooms.
            List<Room> rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .Cast<Room>().Where(r => r.Area > 0).ToList();
            // This is an exact, case-sensitive match on the level name; an empty or missing
            // 'level' keeps every room.
            if (!string.IsNullOrEmpty(levelName))
                rooms = rooms.Where(r => ElementUtil.LevelName(r, doc) == levelName).ToList();

            // Ignoring case lets a target for 'office' match rooms in 'Office'. When the same
            // department appears twice in the list, the later entry wins.
            Dictionary<string, double> targets = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> t in ParameterHelpers.GetFilters(parameters, "targets"))
            {
                // The department may be given as 'department' or, failing that, 'name'. Entries
                // with neither are skipped, and a missing 'area' becomes a target of 0.
                string dept = ParameterHelpers.GetString(t, "department") ?? ParameterHelpers.GetString(t, "name");
                if (!string.IsNullOrEmpty(dept)) targets[dept] = ParameterHelpers.GetDouble(t, "area", 0);
            }

            var byDept = rooms.GroupBy(r =>
                {
                    string dept = r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString();
                    return string.IsNullOrWhiteSpace(dept) ? "(no department)" : dept;
                })
                .Select(g =>
                {
                    double achieved = Math.Round(g.Sum(r => r.Area) * SqFtToM2, 2);
                    // With no matching target, target_m2 and variance_m2 are null rather than 0.
                    // Example: an achieved 92.90 against a target of 100 gives a variance of
                    // -7.10.
                    double? target = targets.TryGetValue(g.Key, out double t) ? (double?)t : null;
                    return new
                    {
                        department = g.Key, rooms = g.Count(),
                        achieved_m2 = achieved,
                        target_m2 = target,
                        variance_m2 = target == null ? (double?)null : Math.Round(achieved - target.Value, 2)
                    };
                })
                .OrderByDescending(x => x.achieved_m2).ToList();

            // This grouping uses the already level-filtered rooms, so with 'level' set it has at
            // most one entry. Rooms whose level name is empty go under '(none)'.
            var byLevel = rooms.GroupBy(r =>
                {
                    string lvl = ElementUtil.LevelName(r, doc);
                    return string.IsNullOrEmpty(lvl) ? "(none)" : lvl;
                })
                .ToDictionary(g => g.Key, g => Math.Round(g.Sum(r => r.Area) * SqFtToM2, 2));

            return new Dictionary<string, object>
            {
                ["total_rooms"] = rooms.Count,
                ["total_area_m2"] = Math.Round(rooms.Sum(r => r.Area) * SqFtToM2, 2),
                ["by_department"] = byDept,
                ["by_level"] = byLevel,
                ["note"] = targets.Count > 0
                    ? "variance_m2 = achieved − target (negative = under program)."
                    : "Pass 'targets' [{department, area}] in m² to compare against a program."
            };
        }
    }
}
