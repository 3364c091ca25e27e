/*
 * Sums material volumes in cubic metres over the active document's non-type elements, optionally
 * limited to one category, and returns them per material name, largest first. Volumes accumulate
 * in one dictionary keyed by material name, so distinct materials that share a name are merged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetMaterialQuantitiesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var categoryFilter = ZALLARIA.Shared.Helpers.ParameterHelpers.GetString(parameters, "category");
            // max_results limits how many elements are examined (default 200), not how many
            // materials are returned.
            int maxResults = ZALLARIA.Shared.Helpers.ParameterHelpers.GetInt(parameters, "max_results", 200);

            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            
            if (!string.IsNullOrEmpty(categoryFilter))
            {
                var builtInCategory = CategoryMapper.Map(categoryFilter);
                if (builtInCategory != BuiltInCategory.INVALID)
                {
                    collector = collector.OfCategory(builtInCategory);
                }
            }

            var materialVolumes = new Dictionary<string, double>();

            foreach (var elem in collector.Take(maxResults))
            {
                try
                {
                    // Passing false leaves out paint materials. An exception from an element is
                    // swallowed, so volumes already added for that element stay and its remaining
                    // materials are skipped.
                    var materialIds = elem.GetMaterialIds(false);
                    foreach (var matId in materialIds)
                    {
                        var mat = doc.GetElement(matId) as Material;
                        if (mat == null) continue;

                        double volume = elem.GetMaterialVolume(matId);
                        // Revit reports volume in cubic feet; the factor converts to cubic metres,
                        // e.g. 10 ft³ becomes 0.283168 m³.
                        double volumeM3 = volume * 0.0283168;

                        if (materialVolumes.ContainsKey(mat.Name))
                        {
                            materialVolumes[mat.Name] += volumeM3;
                        }
                        else
                        {
                            materialVolumes[mat.Name] = volumeM3;
                        }
                    }
                }
                catch { }
            }

            // Sorting uses the value already rounded to four decimals.
            var results = materialVolumes
                .Select(kvp => new
                {
                    material = kvp.Key,
                    volume_m3 = Math.Round(kvp.Value, 4)
                })
                .OrderByDescending(m => m.volume_m3)
                .ToList();

            return new
            {
                materials = results,
                total = results.Count
            };
        }
    }
}
