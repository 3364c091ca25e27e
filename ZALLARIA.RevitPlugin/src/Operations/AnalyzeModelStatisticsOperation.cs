/*
 * Gathers summary counts for the active document and returns them as one anonymous object:
 * instance and type totals, the warning count, per-category instance counts for a fixed list of
 * category names, the workshared flag and the saved file size. Each count runs its own
 * FilteredElementCollector, so the steps share no state and their order does not matter.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class AnalyzeModelStatisticsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            var allElements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
            var elementTypes = new FilteredElementCollector(doc).WhereElementIsElementType().GetElementCount();
            var warnings = doc.GetWarnings().Count;

            var categoryCounts = new Dictionary<string, int>();
            var keyCategories = new[] { "Walls", "Floors", "Ceilings", "Roofs", "Doors", "Windows", "Rooms", 
                                        "Stairs", "Columns", "Structural Columns", "Structural Framing", 
                                        "Ducts", "Pipes", "Furniture" };

            foreach (var cat in keyCategories)
            {
                var builtInCat = CategoryMapper.Map(cat);
                // Names that CategoryMapper cannot map are skipped, so they are absent from
                // categories rather than reported as zero.
                if (builtInCat == BuiltInCategory.INVALID) continue;

                int count = new FilteredElementCollector(doc)
                    .OfCategory(builtInCat)
                    .WhereElementIsNotElementType()
                    .GetElementCount();

                categoryCounts[cat] = count;
            }

            // file_size_mb is 0 for an unsaved document (empty PathName) or one whose file is
            // missing on disk; otherwise it is bytes divided by 1024² and rounded to one decimal,
            // e.g. 3,145,728 bytes gives 3.0.
            return new
            {
                total_elements = allElements,
                total_types = elementTypes,
                warnings_count = warnings,
                categories = categoryCounts,
                is_workshared = doc.IsWorkshared,
                file_size_mb = !string.IsNullOrEmpty(doc.PathName) && System.IO.File.Exists(doc.PathName)
                    ? Math.Round(new System.IO.FileInfo(doc.PathName).Length / (1024.0 * 1024.0), 1) 
                    : 0
            };
        }
    }
}
