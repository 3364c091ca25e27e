/*
 * Turns a 3D view's section box on or off. With action 'clear' the box is switched off; otherwise
 * the box spans the extent of all model-category elements. The target is the view named by 'view',
 * or else the active view, and anything that is not a View3D is rejected. With 'level', the
 * model's X and Y extent is kept and only the Z range is replaced by a band around that level.
 * Each change is preview-only until commit:true, when it runs in a single transaction.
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
    /// Crop a 3D view to a section box — to the whole model (search "around the
    /// entire building") or around a specific level. Pass action 'clear' to
    /// remove the section box. Transaction-backed; returns preview unless commit:true.
    /// </summary>
    public class SetSectionBoxOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit");
            // Only 'clear' is special; any other action value sets the box.
            string action = (ParameterHelpers.GetString(parameters, "action", "set") ?? "set").ToLowerInvariant();

            View3D view = null;
            string viewName = ParameterHelpers.GetString(parameters, "view");
            // If the resolved view is not a View3D, the 'as' cast yields null and the error below
            // is returned.
            if (!string.IsNullOrEmpty(viewName)) view = OperationHelpers.ResolveView(doc, viewName, false) as View3D;
            else view = doc.ActiveView as View3D;
            if (view == null) return new { error = "A 3D view is required (make a 3D view active, or pass 'view')." };

            if (action == "clear")
            {
                if (!commit) return Preview($"would turn OFF the section box on '{view.Name}'");
                using (Transaction t = new Transaction(doc, "ZALLARIA: clear section box"))
                { t.Start(); view.IsSectionBoxActive = false; t.Commit(); }
                return new Dictionary<string, object>
                {
                    ["mode"] = "committed", ["view"] = view.Name, ["section_box"] = "off"
                };
            }

            // Compute a bounding box over all model elements (feet).
            Tuple<XYZ, XYZ> bounds = ComputeModelBounds(doc);
            // A null result means no model element had a bounding box, such as in a model with no
            // placed model elements.
            if (bounds == null) return new { error = "Could not compute model bounds for the section box." };

            // Z defaults to the full model height and is replaced only when a level is given.
            double minZ = bounds.Item1.Z, maxZ = bounds.Item2.Z;
            string levelName = ParameterHelpers.GetString(parameters, "level");
            if (!string.IsNullOrEmpty(levelName))
            {
                Level level = OperationHelpers.ResolveLevel(doc, levelName);
                if (level == null) return new { error = $"Level '{levelName}' not found." };
                // Focus around the requested level: span from its elevation to the next level's.
                List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                int idx = levels.FindIndex(l => l.Id == level.Id);
                // The band starts 300 mm below the level's elevation. For levels at 0 and 3500 mm,
                // Z runs from 300 mm below 0 up to the 3500 mm elevation, whether or not this lies
                // inside the model's own Z range.
                minZ = level.Elevation - Units.LengthToInternal(300, "mm");
                // The topmost level has no next level, and a level missing from the list gives idx
                // -1. Both fall back to a fixed 4000 mm above the level.
                maxZ = (idx >= 0 && idx < levels.Count - 1) ? levels[idx + 1].Elevation : level.Elevation + Units.LengthToInternal(4000, "mm");
            }

            if (!commit) return Preview($"would crop '{view.Name}' with a section box" + (string.IsNullOrEmpty(levelName) ? " around the whole model" : $" around level '{levelName}'"));

            using (Transaction t = new Transaction(doc, "ZALLARIA: set section box"))
            {
                t.Start();
                // X and Y always come from the whole-model extents, even when Z is narrowed to a
                // level.
                BoundingBoxXYZ bb = new BoundingBoxXYZ
                {
                    Min = new XYZ(bounds.Item1.X, bounds.Item1.Y, minZ),
                    Max = new XYZ(bounds.Item2.X, bounds.Item2.Y, maxZ)
                };
                view.SetSectionBox(bb);
                view.IsSectionBoxActive = true;
                t.Commit();
            }
            return new Dictionary<string, object>
            {
                ["mode"] = "committed", ["view"] = view.Name, ["section_box"] = "on",
                ["level"] = levelName
            };
        }

        private static Dictionary<string, object> Preview(string what) => new Dictionary<string, object>
        { ["mode"] = "preview", ["note"] = $"Preview only — {what}. Re-call with commit:true." };

        /// <summary>
        /// Scans every non-type element, keeps only those in model categories that have a bounding
        /// box, and widens a running min/max over their corners. Elements without a category and
        /// annotation elements are skipped.
        /// </summary>
        internal static Tuple<XYZ, XYZ> ComputeModelBounds(Document doc)
        {
            // Starting from MaxValue and MinValue lets the first accepted box set the extents.
            // 'any' tells that case apart from finding no box at all.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                if (e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                // Passing null asks for the element's model bounding box rather than one in a
                // particular view.
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                any = true;
                minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
            }
            if (!any) return null;
            return Tuple.Create(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ));
        }
    }
}
