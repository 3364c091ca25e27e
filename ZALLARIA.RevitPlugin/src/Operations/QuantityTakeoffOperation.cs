/*
 * Sums volume, area and length for the elements chosen by ElementSelector, both overall and per
 * group. Values are converted from Revit's internal feet-based units to m³, m² and m, rounded to
 * three decimals. Grouping is by category name when group_by is 'category' and by type name
 * otherwise, with groups sorted by element count. Three private readers supply the quantities and
 * yield 0 where an element lacks one, so mixed selections still sum.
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
    /// Model-computed quantity takeoff — volume, area, and length grouped by type
    /// or category, metric-normalised. Backs "estimate concrete volumes", "size the
    /// mechanical plant", "what do we need to budget".
    /// </summary>
    public class QuantityTakeoffOperation : IRevitOperation
    {
        /// <summary>
        /// These are factors from internal cubic feet, square feet and feet; for example, 100 ft³ ×
        /// 0.0283168 = 2.832 m³.
        /// </summary>
        private const double CuFtToM3 = 0.0283168;
        private const double SqFtToM2 = 0.092903;
        private const double FtToM = 0.3048;

        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            // Any value other than 'category', including a typo, groups by type.
            string groupBy = (ParameterHelpers.GetString(parameters, "group_by", "type") ?? "type").ToLowerInvariant();
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 300);

            SelectionResult selection = ElementSelector.Select(doc, parameters);
            if (selection.Error != null) return selection.Error;

            List<Element> picked = selection.Matched;
            // Elements without a category are keyed '(none)' directly, while empty type names are
            // relabelled '(none)' only after grouping.
            var groups = picked.GroupBy(e => groupBy == "category"
                    ? (e.Category != null ? e.Category.Name : "(none)")
                    : ElementUtil.TypeName(e, doc))
                .Select(g => new
                {
                    key = string.IsNullOrEmpty(g.Key) ? "(none)" : g.Key,
                    count = g.Count(),
                    volume_m3 = Math.Round(g.Sum(Volume) * CuFtToM3, 3),
                    area_m2 = Math.Round(g.Sum(Area) * SqFtToM2, 3),
                    length_m = Math.Round(g.Sum(Length) * FtToM, 3)
                })
                .OrderByDescending(x => x.count).ToList();

            return new Dictionary<string, object>
            {
                ["category"] = selection.CategoryResolved,
                ["total_count"] = picked.Count,
                ["totals"] = new
                {
                    volume_m3 = Math.Round(picked.Sum(Volume) * CuFtToM3, 3),
                    area_m2 = Math.Round(picked.Sum(Area) * SqFtToM2, 3),
                    length_m = Math.Round(picked.Sum(Length) * FtToM, 3)
                },
                ["grouped_by"] = groupBy,
                ["groups"] = groups.Take(maxResults).ToList()
            };
        }

        // Read quantities defensively — not every element exposes these parameters or
        // a LocationCurve. 0 (not a throw) when unavailable, which keeps sums safe.
        private static double Volume(Element e)
        {
            Parameter p = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            // Only a double-valued parameter is read; any other storage type counts as 0.
            return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
        }

        private static double Area(Element e)
        {
            Parameter p = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            // The host-computed area comes first. Spatial elements such as rooms that lack it fall
            // back to SpatialElement.Area.
            if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            if (e is SpatialElement s) return s.Area;
            return 0;
        }

        private static double Length(Element e)
        {
            // A location curve takes precedence over CURVE_ELEM_LENGTH, so curve-based elements
            // report the length of their location line.
            if (e.Location is LocationCurve lc) return lc.Curve.Length;
            Parameter p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
        }
    }
}
