/*
 * Finds approximate clashes among the active document's non-type elements by testing bounding
 * boxes for overlap, optionally restricted to one level. Execute builds the candidate list,
 * compares each element only with the next 19 in collector order through BoundingBoxesIntersect,
 * and stops after 50 pairs, returning them with a note that the check is coarse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetClashesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // A level value that is not a string yields null, so no level filter applies.
            var levelFilter = parameters.ContainsKey("level") ? parameters["level"] as string : null;

            IEnumerable<Element> candidates = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            
            // Apply level filter if specified
            if (!string.IsNullOrEmpty(levelFilter))
            {
                // The filter reads RBS_START_LEVEL_PARAM first, then WALL_BASE_CONSTRAINT;
                // elements with neither, or whose value is not a Level id, are dropped. The filter
                // runs lazily when ToList is called.
                candidates = candidates.Where(e =>
                {
                    var levelParam = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)
                                     ?? e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                    if (levelParam == null || levelParam.StorageType != StorageType.ElementId) return false;
                    return doc.GetElement(levelParam.AsElementId()) is Level level && level.Name == levelFilter;
                });
            }

            var elements = candidates.ToList();
            var interferencePairs = new List<object>();

            // Check for bounding box intersection (simple approach)
            for (int i = 0; i < elements.Count; i++)
            {
                var bbox1 = elements[i].get_BoundingBox(null);
                if (bbox1 == null) continue;

                // The bound j < i + 20 caps work at 19 comparisons per element instead of all
                // pairs; with 100 elements, element 0 is tested against elements 1 to 19 only, so
                // clashes between elements far apart in collector order are not found.
                for (int j = i + 1; j < Math.Min(elements.Count, i + 20); j++) // Limit checking
                {
                    var bbox2 = elements[j].get_BoundingBox(null);
                    if (bbox2 == null) continue;

                    if (BoundingBoxesIntersect(bbox1, bbox2))
                    {
                        interferencePairs.Add(new
                        {
                            element_1_id = RevitCompat.IdStr(elements[i].Id),
                            element_1_name = elements[i].Name,
                            element_1_category = elements[i].Category?.Name,
                            element_2_id = RevitCompat.IdStr(elements[j].Id),
                            element_2_name = elements[j].Name,
                            element_2_category = elements[j].Category?.Name
                        });

                        // This break leaves only the inner loop; the matching check after it then
                        // ends the outer loop, so the list never exceeds 50 pairs.
                        if (interferencePairs.Count >= 50) break; // Limit results
                    }
                }

                if (interferencePairs.Count >= 50) break;
            }

            return new
            {
                clashes = interferencePairs,
                total = interferencePairs.Count,
                message = "Note: This is a basic bounding box clash detection. For precise MEP clash detection, use Revit's built-in Interference Check tool."
            };
        }

        /// <summary>
        /// Boxes overlap when their Min to Max ranges overlap on all three axes; touching faces
        /// count, since every comparison is inclusive.
        /// </summary>
        private bool BoundingBoxesIntersect(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return (a.Min.X <= b.Max.X && a.Max.X >= b.Min.X) &&
                   (a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y) &&
                   (a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z);
        }

        private List<Document> GetLinkedDocuments(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(l => l.GetLinkDocument() != null)
                .Select(l => l.GetLinkDocument())
                .ToList();
        }
    }
}
