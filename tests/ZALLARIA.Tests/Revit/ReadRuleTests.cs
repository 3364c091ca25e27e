/*
 * Checks the rules the read operations rest on. Most tests build a fresh model with Build through
 * RevitModel.Run, so no test sees another's changes. Selector theories pass category, level and a
 * where array through Args, so values reach ElementSelector in the parsed-JSON shape, and they
 * assert only the error and the match count. Resolver tests resolve one named parameter on the
 * south wall or the project base point, then check its kind, source, display text, conversion or
 * set result. Mapper, Units and helper tests need no model and check fixed numbers.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.Tests.Revit;

/// <summary>The rules the read operations rest on: element selection, parameter resolution, category names, units.</summary>
public class ReadRuleTests
{
    /// <summary>
    /// Json.NET leaves nested arrays and objects as JArray and JObject values in the dictionary,
    /// which is the form GetFilters, GetStringList and ElementSelector are handed here.
    /// </summary>
    static Dictionary<string, object> Args(string json) => JsonConvert.DeserializeObject<Dictionary<string, object>>(json)!;

    /// <summary>
    /// Level 1: a 10 x 6 m rectangle of "Generic - 200mm" walls (10000, 6000, 10000, 6000 mm) and two desks;
    /// Level 2: one structural 4000 mm "Interior - 100mm Partition" wall. Returns the south wall.
    /// </summary>
    static (RevitModel m, Element south) Build()
    {
        var m = new RevitModel();
        // Each segment carries the start and end names create_walls reads; the four calls trace
        // the rectangle (0,0), (10000,0), (10000,6000), (0,6000) and back to the origin.
        var seg = (double x0, double y0, double x1, double y1) => new { start_x = x0, start_y = y0, end_x = x1, end_y = y1 };
        var walls = RevitModel.Run("create_walls", new { commit = true, level = "Level 1", segments = new[] { seg(0, 0, 10000, 0), seg(10000, 0, 10000, 6000), seg(10000, 6000, 0, 6000), seg(0, 6000, 0, 0) } });
        // This single-wall form puts the coordinates at the top level instead of in segments;
        // structural makes it the only wall the Structural filter below matches.
        RevitModel.Run("create_walls", new { commit = true, level = "Level 2", type_name = "Interior - 100mm Partition", structural = true, start_x = 0, start_y = 0, end_x = 4000, end_y = 0 });
        RevitModel.Run("place_family", new { commit = true, family_name = "Desk", type_name = "1525 x 762mm", level = "Level 1", points = new[] { new { x = 2000, y = 2000 }, new { x = 4000, y = 2000 } } });
        // Ids in "created" come back as strings and are parsed to long for ElementId; index 0 is
        // the first segment, the south wall from (0,0) to (10000,0).
        return (m, m.Doc.GetElement(new ElementId(long.Parse((string)walls["created"]![0]!["id"]!))));
    }

    /// <summary>
    /// Lengths are 10000, 6000, 10000, 6000 and 4000 mm, so gt 5000 keeps 4, lte 6000 keeps 3
    /// (6000, 6000, 4000), eq 4000 keeps 1, and gt 5000 with lt 8000 keeps only the two 6000 walls,
    /// as all filters must hold.
    /// </summary>
    [Theory]
    [InlineData("Walls", null, "[]", 5)]
    [InlineData(" wall ", null, "[]", 5)]                       // trimmed, singular, any case
    [InlineData("Materials", null, "[]", 5)]                    // not a category name: resolved as a class
    [InlineData("Walls", "Level 2", "[]", 1)]
    [InlineData("Walls", null, "[{name:'Length',op:'gt',value:'5000'}]", 4)]          // mm by default
    [InlineData("Walls", null, "[{name:'length',op:'gt',value:'5',unit:'m'}]", 4)]    // name in any case, metres
    [InlineData("Walls", null, "[{name:'Length',op:'lte',value:'6000'}]", 3)]
    [InlineData("Walls", null, "[{name:'Length',op:'eq',value:'4000'}]", 1)]
    [InlineData("Walls", null, "[{name:'Length',op:'equals',value:'10000mm'}]", 2)]   // not a number: compared as shown
    [InlineData("Walls", null, "[{name:'Structural',op:'eq',value:'1'}]", 1)]          // yes/no as 0/1
    [InlineData("Walls", null, "[{name:'Type Name',op:'contains',value:'partition'}]", 1)] // the type's parameter
    [InlineData("Walls", null, "[{name:'Fire Rating',op:'is_empty'}]", 5)]             // missing counts as empty
    [InlineData("Walls", null, "[{name:'Fire Rating',op:'eq',value:'1'}]", 0)]
    [InlineData("Walls", null, "[{name:'Length',op:'gt',value:'5000'},{name:'Length',op:'lt',value:'8000'}]", 2)]
    [InlineData("Walls", null, "[{kind:'distance_from_origin',op:'gt',value:5}]", 4)]  // box centres, metres
    [InlineData("Furniture", null, "[{kind:'pinned',value:false}]", 2)]
    [InlineData(null, "Level 2", "[]", 2)]                    // any element: the wall and the plan of Level 2
    public void ElementSelector_narrows_by_category_level_and_filters(string? category, string? level, string where, int expected)
    {
        var (m, _) = Build();
        // Serializing and reading back gives the shape of a request: a null category or level
        // stays as a key with a null value, and where arrives as a JArray.
        var sel = ElementSelector.Select(m.Doc, Args(JsonConvert.SerializeObject(new { category, level, where = JArray.Parse(where) })));
        Assert.Null(sel.Error);
        Assert.Equal(expected, sel.Matched.Count);
    }

    [Fact]
    public void ElementSelector_reports_what_it_could_not_resolve()
    {
        var (m, south) = Build();

        // An unknown category yields an error object with the message, the known names and a hint
        // naming list_categories, and nothing is matched.
        var bad = ElementSelector.Select(m.Doc, Args("{category:'Widgets'}"));
        var error = JObject.FromObject(bad.Error!);
        Assert.Equal("Could not resolve category 'Widgets'.", (string?)error["message"]);
        Assert.Contains("Walls", error["known"]!.Values<string>());
        Assert.Contains("list_categories", (string?)error["recovery"]);
        Assert.Empty(bad.Matched);

        // A filter on a parameter no wall has still selects without an error; the diagnostics,
        // built with the south wall as a sample, name the unresolved parameter and list what the
        // sample has, including the type's Type Mark.
        var unknown = ElementSelector.Select(m.Doc, Args("{category:'Walls',where:[{name:'Fire Rating',op:'eq',value:'1'}]}"));
        var diag = JObject.FromObject(unknown.BuildDiagnostics(m.Doc, new[] { south })!);
        Assert.Equal(new[] { "Fire Rating" }, diag["unresolved_parameters"]!.Values<string>());
        Assert.Contains("Length", diag["available_parameters"]!.Values<string>());
        Assert.Contains("Type Mark", diag["available_parameters"]!.Values<string>());

        // The ids win over the category, as the wall matches under Furniture; an id that does not
        // parse or names no element is kept, in the order given, in MissingIds.
        var byId = ElementSelector.Select(m.Doc, Args($"{{category:'Furniture',element_ids:['abc','999999','{south.Id}']}}"));
        Assert.Same(south, Assert.Single(byId.Matched));
        Assert.Equal(new[] { "abc", "999999" }, byId.MissingIds);
        Assert.Equal(new[] { "abc", "999999" }, JObject.FromObject(byId.BuildDiagnostics(m.Doc)!)["missing_ids"]!.Values<string>());

        // When every filter name resolves and no id is missing, no diagnostics are built.
        Assert.Null(ElementSelector.Select(m.Doc, Args("{category:'Walls',where:[{name:'Length',op:'gt',value:'1'}]}")).BuildDiagnostics(m.Doc));
    }

    /// <summary>
    /// Length shows 10000mm and converts 1 m to 1/0.3048 ≈ 3.28 ft; Area is a plain number, so its
    /// raw value passes through unchanged whatever the unit; Type Name comes from the type; an
    /// unknown name has no source and shows empty.
    /// </summary>
    [Theory]
    [InlineData("Length", ParamKind.Length, "instance", "10000mm", 1, "m", 1 / 0.3048)]
    [InlineData("Area", ParamKind.Number, "instance", "322.9173", 5, "m", 5)]   // 30 m², in square feet; no unit applies
    [InlineData("Structural", ParamKind.YesNo, "instance", "0", 1, "m", 1)]
    [InlineData("Mark", ParamKind.Text, "instance", "", 1, "m", 1)]
    [InlineData("type name", ParamKind.Text, "type", "Generic - 200mm", 1, "mm", 1)]
    [InlineData("Fire Rating", ParamKind.Unknown, null, "", 1, "m", 1)]
    public void ParameterResolver_finds_instance_then_type_and_converts_by_kind(string name, ParamKind kind, string? source, string display, double raw, string unit, double internalValue)
    {
        var (m, south) = Build();
        var rp = ParameterResolver.Resolve(south, m.Doc, name);
        Assert.Equal(kind, rp.Kind);
        Assert.Equal(source, rp.Source);
        Assert.Equal(display, rp.Display());
        // Compared to 9 decimal places, since the feet conversion is not exact in binary.
        Assert.Equal(internalValue, rp.ToInternal(raw, unit), 9);
    }

    [Fact]
    public void ParameterResolver_reads_angles_in_degrees_and_ids_as_element_ids()
    {
        var (m, south) = Build();
        // The base point is found by category; it is the element that carries Angle to True North.
        var basePoint = new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_ProjectBasePoint).FirstElement();
        var angle = ParameterResolver.Resolve(basePoint, m.Doc, "Angle to True North");
        Assert.Equal(ParamKind.Angle, angle.Kind);
        // Angles convert degrees to radians: 90 gives π/2, while rad leaves 0.5 as it is.
        Assert.Equal(Math.PI / 2, angle.ToInternal(90, "deg"), 9);
        Assert.Equal(0.5, angle.ToInternal(0.5, "rad"), 9);

        // Base Constraint holds the level's ElementId, so Display shows the id as text, not the
        // level's name.
        var level = ParameterResolver.Resolve(south, m.Doc, "Base Constraint");
        Assert.Equal(ParamKind.ElementId, level.Kind);
        Assert.Equal(south.LevelId.ToString(), level.Display());
        Assert.False(level.IsEmpty());
    }

    /// <summary>
    /// TrySet returns null on success or an error text, and after is the display once set: 3.5 m
    /// gives 3500mm, 10 ft gives 10 × 304.8 = 3048mm, "yes" gives 1, and a refused value leaves the
    /// old one.
    /// </summary>
    [Theory]
    [InlineData("Unconnected Height", "3.5", "m", null, "3500mm")]
    [InlineData("Unconnected Height", "10", "ft", null, "3048mm")]
    [InlineData("Structural", "yes", null, null, "1")]
    [InlineData("Structural", "maybe", null, "'maybe' is not a yes/no value", "0")]
    [InlineData("Comments", "north", null, null, "north")]
    [InlineData("Length", "1", "m", "parameter is read-only (calculated or locked by Revit)", "10000mm")]
    [InlineData("Fire Rating", "1", null, "parameter not found on this element", "")]
    public void ParameterResolver_sets_values_in_the_parameters_own_units(string name, string value, string? unit, string? error, string after)
    {
        var (m, south) = Build();
        // The transaction is started so TrySet can change the document, and it is never committed.
        using var t = new Transaction(m.Doc, "set");
        t.Start();
        Assert.Equal(error, ParameterResolver.Resolve(south, m.Doc, name).TrySet(value, unit!));
        // The parameter is resolved afresh so the assertion reads what is stored, not the state of
        // the first resolved object.
        Assert.Equal(after, ParameterResolver.Resolve(south, m.Doc, name).Display());
    }

    /// <summary>
    /// Names are trimmed and a trailing s is stripped before lookup; an unknown or null name gives
    /// INVALID.
    /// </summary>
    [Theory]
    [InlineData("  Walls ", BuiltInCategory.OST_Walls)]
    [InlineData("Furnitures", BuiltInCategory.OST_Furniture)]     // trailing s stripped
    [InlineData("Widgets", BuiltInCategory.INVALID)]
    [InlineData(null, BuiltInCategory.INVALID)]
    public void CategoryMapper_maps_names_and_aliases(string? name, BuiltInCategory expected) => Assert.Equal(expected, CategoryMapper.Map(name!));

    [Fact]
    public void CategoryMapper_lists_one_sorted_name_per_category()
    {
        var names = CategoryMapper.KnownNames().ToList();
        // Every listed name maps to a different category, so no category is listed twice.
        Assert.Equal(names.Count, names.Select(CategoryMapper.Map).Distinct().Count());
        // The list is sorted case-insensitively and holds only the plural names; a singular alias
        // such as Door still maps but is not listed.
        Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
        Assert.Contains("Doors", names);
        Assert.DoesNotContain("Door", names);
    }

    /// <summary>
    /// Lengths go to feet: 304.8 mm, 30.48 cm, 0.3048 m and 12 in each give 1 ft; unit text is
    /// trimmed and read in any case; an unknown length unit falls back to mm and an unknown angle
    /// unit to degrees.
    /// </summary>
    [Theory]
    [InlineData("len", 304.8, " MM ", 1)]
    [InlineData("len", 304.8, "furlong", 1)]       // unknown: mm
    [InlineData("len", 30.48, "cm", 1)]
    [InlineData("len", 0.3048, "metres", 1)]
    [InlineData("len", 12, "in", 1)]
    [InlineData("len", 2.5, "ft", 2.5)]
    [InlineData("ang", 180, "deg", Math.PI)]
    [InlineData("ang", 90, "grad", Math.PI / 2)]  // unknown: degrees
    [InlineData("ang", 1.25, "radians", 1.25)]
    [InlineData("mm", 9.8425196850393704, null, 3000)]
    public void Units_convert_to_and_from_internal_feet_and_radians(string kind, double value, string? unit, double expected)
    {
        // Any kind other than len or ang goes back from feet to mm: 9.8425196850 ft × 304.8 gives
        // 3000.
        var got = kind switch
        {
            "len" => Units.LengthToInternal(value, unit!),
            "ang" => Units.AngleToInternal(value, unit!),
            _ => Units.InternalToMm(value),
        };
        Assert.Equal(expected, got, 9);
    }

    /// <summary>
    /// A key present with null gives null, not the default; bool takes only true/false text in any
    /// case; int and double take numbers or numeric text, else the default of -1; a list takes an
    /// array or one string; filters need an array.
    /// </summary>
    [Theory]
    [InlineData("{a:'x'}", "string", "a", "x")]
    [InlineData("{a:null}", "string", "a", null)]            // present but null: not the default
    [InlineData("{}", "string", "a", "dflt")]
    [InlineData("{a:'TRUE'}", "bool", "a", "True")]
    [InlineData("{a:'yes'}", "bool", "a", "False")]          // only true/false text parses
    [InlineData("{a:12}", "int", "a", "12")]
    [InlineData("{a:'7'}", "int", "a", "7")]
    [InlineData("{a:'x'}", "int", "a", "-1")]
    [InlineData("{a:2.5}", "double", "a", "2.5")]
    [InlineData("{a:'2.5'}", "double", "a", "2.5")]
    [InlineData("{a:['p','q']}", "list", "a", "p|q")]
    [InlineData("{a:'p'}", "list", "a", "p")]
    [InlineData("{a:[{n:1},{n:2}]}", "filters", "a", "2")]
    [InlineData("{a:{n:1}}", "filters", "a", "0")]           // not an array: nothing
    public void ParameterHelpers_read_json_values_with_defaults(string json, string how, string key, string? expected)
    {
        var p = Args(json);
        string? got = how switch
        {
            "string" => p.GetString(key, json == "{}" ? "dflt" : null),
            "bool" => p.GetBool(key).ToString(),
            "int" => p.GetInt(key, -1).ToString(),
            "double" => p.GetDouble(key, -1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            "list" => string.Join("|", p.GetStringList(key)),
            _ => p.GetFilters(key).Count.ToString(),
        };
        Assert.Equal(expected, got);
    }
}
