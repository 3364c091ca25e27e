/*
 * Lists the model's non-type elements as flat records. The list is narrowed in turn by category,
 * exact level name and any number of parameter filters, then capped at max_results. Execute builds
 * a FilteredElementCollector and then chains lazy LINQ Where clauses, so the level and filter
 * predicates run only while Take pulls elements. Output and filtering both read parameters through
 * GetParamDisplayValue, so a filter compares the same text a caller sees, such as "3048mm" for a
 * length.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class GetElementsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument!.Document;
        
        var categoryStr = parameters.GetString("category");
        var levelName = parameters.GetString("level");
        var includeParams = parameters.GetBool("include_parameters", true);
        var maxResults = parameters.GetInt("max_results", 500);
        var filters = parameters.GetFilters("filters");

        var collector = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType();

        // Category Filter
        var bic = CategoryMapper.Map(categoryStr);
        // A mapped BuiltInCategory wins, and the class mapper is tried only when CategoryMapper
        // returns INVALID. If the string is empty or neither mapper knows it, there is no category
        // narrowing and every non-type element is considered.
        if (bic != BuiltInCategory.INVALID)
        {
            collector = collector.OfCategory(bic);
        }
        else if (!string.IsNullOrEmpty(categoryStr))
        {
            // Categories the BuiltInCategory map does not cover resolve to a
            // runtime element class - apply it as a class filter.
            var type = ClassMapper.Map(categoryStr);
            if (type != null) collector = collector.OfClass(type);
        }

        var elements = collector.ToElements().AsEnumerable();

        // Level Filter (Targeted)
        if (!string.IsNullOrEmpty(levelName))
        {
            // Exact, case-sensitive match on the name from GetElementLevelName; elements with no
            // resolvable level yield "" and never match a non-empty level.
            elements = elements.Where(e => GetElementLevelName(e, doc) == levelName);
        }

        // Parameter Filters
        foreach (var filter in filters)
        {
            var paramName = filter.GetString("parameter");
            var op = filter.GetString("operator");
            var value = filter.GetString("value");
            
            // Each filter adds another Where, so an element must pass all of them. The loop
            // variables are fresh on each iteration, so each lambda keeps its own parameter,
            // operator and value.
            elements = elements.Where(e => MatchesFilter(e, paramName, op, value));
        }

        // Take stops the lazy pipeline after max_results matches, so total is the returned count,
        // not the full number of matches.
        var result = elements.Take(maxResults).ToList();

        return new
        {
            elements = result.Select(e => SerializeElement(e, doc, includeParams)),
            total = result.Count,
            category = categoryStr
        };
    }

    /// <summary>
    /// family_name is filled only for family instances and type_name only when the element has a
    /// type; otherwise both are "N/A".
    /// </summary>
    private object SerializeElement(Element e, Document doc, bool includeParams)
    {
        var levelName = GetElementLevelName(e, doc);

        var dict = new Dictionary<string, object?>
        {
            ["element_id"] = RevitCompat.IdStr(e.Id),
            ["unique_id"] = e.UniqueId,
            ["category"] = e.Category?.Name ?? "Unknown",
            ["family_name"] = (e as FamilyInstance)?.Symbol?.FamilyName ?? "N/A",
            ["type_name"] = doc.GetElement(e.GetTypeId())?.Name ?? "N/A",
            ["level"] = levelName,
            ["mark"] = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? ""
        };

        if (includeParams)
        {
            var paramsList = new List<object>();
            foreach (Parameter p in e.Parameters)
            {
                // A parameter that throws while being read is left out, so one bad parameter does
                // not drop the whole element.
                try
                {
                    paramsList.Add(new {
                        name = p.Definition.Name,
                        value = GetParamDisplayValue(p),
                        read_only = p.IsReadOnly,
                        type = p.StorageType.ToString()
                    });
                }
                catch { }
            }
            dict["parameters"] = paramsList;
        }

        return dict;
    }

    /// <summary>
    /// Revit stores lengths in internal feet, so they are multiplied by 304.8 and rounded to whole
    /// millimetres: 10 ft gives "3048mm". Other doubles get four decimals ("2.5000"), ids become
    /// their id string, and any other storage type gives "".
    /// </summary>
    private string GetParamDisplayValue(Parameter param)
    {
        if (param.StorageType == StorageType.String) return param.AsString() ?? "";
        if (param.StorageType == StorageType.Integer) return param.AsInteger().ToString();
        if (param.StorageType == StorageType.Double)
        {
            bool isLength = param.Definition.GetDataType() == SpecTypeId.Length;
            if (isLength) return $"{Math.Round(param.AsDouble() * 304.8)}mm";
            
            return param.AsDouble().ToString("F4");
        }
        if (param.StorageType == StorageType.ElementId)
        {
            return RevitCompat.IdStr(param.AsElementId());
        }
        return "";
    }

    /// <summary>
    /// Uses the first of the three level parameters that exists; if that one is not id-typed or
    /// holds an invalid id, the later ones are not tried. Spatial elements then fall back to
    /// LevelId, and "" is returned when nothing resolves to a Level.
    /// </summary>
    private string GetElementLevelName(Element e, Document doc)
    {
        // Multiple strategies to find level
        var levelParam = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
        if (levelParam == null) levelParam = e.get_Parameter(BuiltInParameter.SCHEDULE_BASE_LEVEL_PARAM);
        if (levelParam == null) levelParam = e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);

        if (levelParam != null && levelParam.StorageType == StorageType.ElementId)
        {
            var id = levelParam.AsElementId();
            if (id != ElementId.InvalidElementId) return (doc.GetElement(id) as Level)?.Name ?? "";
        }

        if (e is SpatialElement se && se.LevelId != ElementId.InvalidElementId)
        {
            return (doc.GetElement(se.LevelId) as Level)?.Name ?? "";
        }

        return "";
    }

    /// <summary>
    /// A missing parameter matches only is_empty. An unrecognized or null operator lets every
    /// element through.
    /// </summary>
    private bool MatchesFilter(Element e, string? paramName, string? op, string? filterValue)
    {
        var p = e.LookupParameter(paramName);
        if (p == null) 
        {
            return op == "is_empty";
        }

        var actualValue = GetParamDisplayValue(p);

        return op switch
        {
            "equals" => actualValue == filterValue,
            "not_equals" => actualValue != filterValue,
            "contains" => actualValue.Contains(filterValue!, StringComparison.OrdinalIgnoreCase),
            "is_empty" => string.IsNullOrEmpty(actualValue),
            "is_not_empty" => !string.IsNullOrEmpty(actualValue),
            "greater_than" => CompareNumeric(actualValue, filterValue) > 0,
            "less_than" => CompareNumeric(actualValue, filterValue) < 0,
            _ => true
        };
    }

    /// <summary>
    /// Compares only the numeric parts, so "3048mm" greater_than "3000" is true.
    /// </summary>
    private int CompareNumeric(string a, string? b)
    {
        var aNum = ExtractNumber(a);
        var bNum = ExtractNumber(b);
        return aNum.CompareTo(bNum);
    }

    /// <summary>
    /// Keeps digits, dots and minus signs and parses them with the invariant culture: "-12.5 m"
    /// gives -12.5, while "1.2.3" or text without digits fails to parse and counts as 0.
    /// </summary>
    private double ExtractNumber(string? s)
    {
        var digits = new string(s!.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var val) ? val : 0;
    }
}
