/*
 * Turns a request dictionary into a set of Revit elements and reports what could not be resolved.
 * ElementSelector.Select either looks elements up by id, or narrows a collector by category or
 * class and stacks lazy level and where filters that run when the result is materialized; those
 * filters record the parameter names found or missing into the SelectionResult. BuildDiagnostics
 * then reads that result, and ElementUtil supplies the level names, distances and serialized
 * element shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Carries one selection's outcome: Error is set only when the category cannot be resolved, and
    /// TotalInCategory counts elements before the level and where filters.
    /// </summary>
    public class SelectionResult
    {
        public List<Element> Matched = new();
        public string? CategoryResolved = "all";
        public object? Error;
        public List<string> MissingIds = new();
        public int TotalInCategory;
        /// <summary>
        /// Parameter names compare case-insensitively, so "Width" and "width" are one entry.
        /// </summary>
        public HashSet<string> UnresolvedParameters = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ResolvedParameters = new(StringComparer.OrdinalIgnoreCase);
        public bool ById;

        public object? BuildDiagnostics(Document doc, IEnumerable<Element>? fallbackPool = null)
        {
            // A name counts as missing only if no evaluated element resolved it; a name found on
            // one element and absent on another is not reported.
            var missingParams = UnresolvedParameters.Except(ResolvedParameters).ToList();
            // Null means there is nothing to diagnose.
            if (missingParams.Count == 0 && MissingIds.Count == 0) return null;

            // Available names come from the first matched element, or from fallbackPool when
            // nothing matched; with neither, the list is empty.
            var sample = Matched.FirstOrDefault() ?? fallbackPool?.FirstOrDefault();
            return new
            {
                unresolved_parameters = missingParams,
                missing_ids = MissingIds,
                available_parameters = sample != null ? ParameterResolver.AvailableNames(sample, doc) : new List<string>(),
                recovery = "Listed parameters were not found on any matched element. Pick from available_parameters and retry."
            };
        }
    }

    /// <summary>
    /// Compound element selection: category partition + property filters + positional
    /// filters, in one pass. This is the primitive that makes "change all doors over 2.1m"
    /// a single tool call instead of a search + N per-element field writes.
    /// </summary>
    public static class ElementSelector
    {
        public static SelectionResult Select(Document doc, Dictionary<string, object> p)
        {
            var result = new SelectionResult();

            // by id: direct resolution, ignores every other clause
            var ids = ParameterHelpers.GetStringList(p, "element_ids");
            // An element_ids list takes priority over category, level and where. Strings that do
            // not parse as int, and ids with no element, go to MissingIds, and TotalInCategory
            // becomes the found count.
            if (ids != null && ids.Count > 0)
            {
                result.ById = true;
                result.CategoryResolved = "(by id)";
                foreach (var idStr in ids)
                {
                    if (!int.TryParse(idStr, out var n)) { result.MissingIds.Add(idStr); continue; }
                    var el = doc.GetElement(RevitCompat.MakeId(n));
                    if (el == null) result.MissingIds.Add(idStr);
                    else result.Matched.Add(el);
                }
                result.TotalInCategory = result.Matched.Count;
                return result;
            }

            var category = ParameterHelpers.GetString(p, "category");
            var levelName = ParameterHelpers.GetString(p, "level");
            var filters = ParameterHelpers.GetFilters(p, "where");

            var collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
            // If category is empty and Map returns INVALID, no category filter applies and
            // CategoryResolved stays "all", so every non-type element is a candidate.
            var bic = CategoryMapper.Map(category);
            if (bic != BuiltInCategory.INVALID)
            {
                collector = collector.OfCategory(bic);
                result.CategoryResolved = category;
            }
            else if (!string.IsNullOrEmpty(category))
            {
                // Fall back to resolving the name as a class (e.g. "Wall", "FamilyInstance").
                var cls = ClassMapper.Map(category!);
                if (cls != null)
                {
                    collector = collector.OfClass(cls);
                    result.CategoryResolved = category;
                }
                else
                {
                    // An unresolvable name returns early with Matched empty and Error listing the
                    // names CategoryMapper knows.
                    result.Error = new
                    {
                        message = $"Could not resolve category '{category}'.",
                        known = CategoryMapper.KnownNames().ToList(),
                        recovery = "Call list_categories to see categories present in this model."
                    };
                    return result;
                }
            }

            // Materializes the category pool once; the level and where filters chain lazily on top
            // of it.
            var all = collector.ToElements();
            result.TotalInCategory = all.Count;

            IEnumerable<Element> matched = all;
            if (!string.IsNullOrEmpty(levelName))
                matched = matched.Where(e => ElementUtil.LevelName(e, doc) == levelName);

            // Filters combine with AND in list order; a kind outside the four handled here adds no
            // condition.
            foreach (var f in filters)
            {
                var kind = (ParameterHelpers.GetString(f, "kind") ?? "parameter").ToLowerInvariant();
                switch (kind)
                {
                    case "parameter":
                    {
                        var name = ParameterHelpers.GetString(f, "name");
                        var op = ParameterHelpers.GetString(f, "op");
                        var value = ParameterHelpers.GetString(f, "value");
                        var unit = ParameterHelpers.GetString(f, "unit");
                        // name, op, value and unit are declared inside this case, so each lambda
                        // keeps its own filter's values rather than the last filter's. Resolution
                        // is recorded for each element evaluated, which feeds BuildDiagnostics.
                        matched = matched.Where(e =>
                        {
                            var rp = ParameterResolver.Resolve(e, doc, name!);
                            if (rp.Found) result.ResolvedParameters.Add(name!);
                            else result.UnresolvedParameters.Add(name!);
                            return rp.Matches(op, value, unit);
                        });
                        break;
                    }
                    case "is_inplace":
                    {
                        // A missing value means true, so a bare is_inplace filter keeps only
                        // in-place family instances.
                        var want = f.ContainsKey("value") ? ParameterHelpers.GetBool(f, "value", true) : true;
                        matched = matched.Where(e => IsInPlace(e) == want);
                        break;
                    }
                    case "pinned":
                    {
                        var want = ParameterHelpers.GetBool(f, "value", true);
                        matched = matched.Where(e => e.Pinned == want);
                        break;
                    }
                    case "distance_from_origin":
                    {
                        // Defaults are op gt, value 0 and unit m, so a bare filter keeps elements
                        // whose bounding-box centre is off the origin. The threshold is converted
                        // to internal units once, outside the per-element lambda.
                        var op = ParameterHelpers.GetString(f, "op", "gt");
                        var thresh = ParameterHelpers.GetDouble(f, "value", 0);
                        var unit = ParameterHelpers.GetString(f, "unit", "m");
                        var tinternal = Units.LengthToInternal(thresh, unit);
                        matched = matched.Where(e =>
                        {
                            var dist = ElementUtil.DistanceFromOrigin(e);
                            if (dist < 0) return false; // no bbox -> no match
                            return CompareOp(dist, op, tinternal);
                        });
                        break;
                    }
                }
            }

            // The lazy filters, and the parameter bookkeeping inside them, run here.
            result.Matched = matched.ToList();
            return result;
        }

        /// <summary>
        /// Elements that are not FamilyInstance never count as in-place, so is_inplace false keeps
        /// them.
        /// </summary>
        private static bool IsInPlace(Element e) =>
            e is FamilyInstance fi && fi.Symbol != null && fi.Symbol.Family != null && fi.Symbol.Family.IsInPlace;

        /// <summary>
        /// A null op means gt, and an unknown op matches nothing; eq allows a 1e-9 tolerance, so 5
        /// and 5.0000000001 compare equal.
        /// </summary>
        private static bool CompareOp(double lhs, string op, double rhs) =>
            (op ?? "gt").ToLowerInvariant() switch
            {
                "gt" or "greater_than" => lhs > rhs,
                "gte" => lhs >= rhs,
                "lt" or "less_than" => lhs < rhs,
                "lte" => lhs <= rhs,
                "eq" or "equals" => Math.Abs(lhs - rhs) < 1e-9,
                _ => false
            };
    }

    /// <summary>
    /// Shared element-flavored utilities: level resolution, type/family names,
    /// distance from origin, and the common element serialization shape.
    /// </summary>
    public static class ElementUtil
    {
        /// <summary>
        /// The first of the four parameters present wins even if it does not hold an id. The code
        /// then falls back to a SpatialElement's LevelId and finally to Element.LevelId, returning
        /// "" when none leads to a Level.
        /// </summary>
        public static string LevelName(Element e, Document doc)
        {
            // Walls expose level via WALL_BASE_CONSTRAINT, ducts/pipes via RBS_START_LEVEL_PARAM;
            // rooms/spaces via LevelId; other elements report LevelId too.
            var param = e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)
                        ?? e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.LEVEL_PARAM)
                        ?? e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
            if (param != null && param.StorageType == StorageType.ElementId)
            {
                var id = param.AsElementId();
                if (id != ElementId.InvalidElementId && doc.GetElement(id) is Level lvl) return lvl.Name;
            }

            if (e is SpatialElement se && se.LevelId != ElementId.InvalidElementId && doc.GetElement(se.LevelId) is Level lvl2)
                return lvl2.Name;

            if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId && doc.GetElement(e.LevelId) is Level lvl3)
                return lvl3.Name;

            return "";
        }

        public static string TypeName(Element e, Document doc)
        {
            // An element with no type gives an invalid id, GetElement returns null, and the name
            // is "".
            var type = doc.GetElement(e.GetTypeId());
            return type?.Name ?? "";
        }

        public static string FamilyName(Element e)
        {
            // Only family instances have a family name here; system elements such as walls give
            // "".
            if (e is FamilyInstance fi && fi.Symbol != null) return fi.Symbol.FamilyName;
            return "";
        }

        /// <summary>
        /// Returns the distance from the model origin to the bounding-box centre in internal units,
        /// or -1 when there is no box, which Select treats as no match; e.g. Min (0,0,0) and Max
        /// (6,8,0) give centre (3,4,0) and distance 5.
        /// </summary>
        public static double DistanceFromOrigin(Element e)
        {
            var bbox = e.get_BoundingBox(null);
            if (bbox == null) return -1;
            var center = (bbox.Min + bbox.Max) * 0.5;
            return center.GetLength();
        }

        /// <summary>Standard serialized shape used across read tools.</summary>
        public static Dictionary<string, object> Serialize(Element e, Document doc, bool includeParams = false)
        {
            // Missing category, family, type, level or mark become "Unknown" or "", so every key
            // is always present.
            var dict = new Dictionary<string, object>
            {
                ["element_id"] = RevitCompat.IdStr(e.Id),
                ["category"] = e.Category?.Name ?? "Unknown",
                ["family_name"] = FamilyName(e),
                ["type_name"] = TypeName(e, doc),
                ["level"] = LevelName(e, doc),
                ["mark"] = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""
            };

            if (includeParams)
            {
                var list = new List<object>();
                foreach (Parameter param in e.Parameters)
                {
                    // Parameters without a definition are skipped; each remaining value is
                    // formatted through a ResolvedParameter tagged "instance".
                    if (param?.Definition == null) continue;
                    var rp = new ResolvedParameter(param, "instance");
                    list.Add(new
                    {
                        name = param.Definition.Name,
                        value = rp.Display(),
                        read_only = param.IsReadOnly,
                        type = param.StorageType.ToString()
                    });
                }
                dict["parameters"] = list;
            }

            return dict;
        }
    }
}
