/*
 * Checks the Revit add-in's read and analysis actions against an in-memory model. Each test builds
 * content through the add-in's own create actions with RevitModel.Run, then reads it back with the
 * action under test and asserts counts, ids and derived quantities. The Office fixture gives the
 * shared starting model. Seed adds what no create action makes by raising the document's Loading
 * flag around Add. The link test builds in a second document and links it into the host with a
 * translation.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZALLARIA.Tests.Revit;

/// <summary>
/// Each read and analysis operation on a model built through the add-in's own create operations
/// (in mm, on Level 1 unless said otherwise).
/// </summary>
public class ReadOperationTests
{
    static JObject Run(string action, object? p = null) => RevitModel.Run(action, p);
    /// <summary>
    /// The ids of the created elements, in the order the action returned them.
    /// </summary>
    static string[] Ids(JObject r) => r["created"]!.Select(c => (string)c["id"]!).ToArray();
    static object Seg(double x0, double y0, double x1, double y1) => new { start_x = x0, start_y = y0, end_x = x1, end_y = y1 };
    /// <summary>
    /// One wall per segment; returns their ids in segment order.
    /// </summary>
    static string[] Walls(string level, params object[] segs) => Ids(Run("create_walls", new { commit = true, level, segments = segs }));
    /// <summary>
    /// Walls go round south, east, north, west, so [0] is the south wall along y0, [1] the east,
    /// [2] the north and [3] the west.
    /// </summary>
    static string[] Rect(double x0, double y0, double x1, double y1) =>
        Walls("Level 1", Seg(x0, y0, x1, y0), Seg(x1, y0, x1, y1), Seg(x1, y1, x0, y1), Seg(x0, y1, x0, y0));
    /// <summary>
    /// Places one room at a point and returns its id.
    /// </summary>
    static string Room(double x, double y, string name, string number) =>
        Ids(Run("create_rooms", new { commit = true, mode = "single", level = "Level 1", x, y, name, number }))[0];
    /// <summary>
    /// Places Desk instances at z 0, one per point.
    /// </summary>
    static string[] Desks(params (double x, double y)[] at) =>
        Ids(Run("place_family", new { commit = true, family_name = "Desk", type_name = "1525 x 762mm", level = "Level 1", points = at.Select(p => new { p.x, p.y, z = 0 }) }));
    static string[] Strs(JToken t, string key) => t.Select(x => (string)x[key]!).ToArray();
    /// <summary>What the host's file holds that no add-in operation makes (design options, CAD imports, loaded families).</summary>
    internal static T Seed<T>(Document d, T e) where T : Element { d.Loading = true; try { return d.Add(e); } finally { d.Loading = false; } }

    /// <summary>
    /// A 10 x 6 m room of four 200 mm walls, 3 m high, a fifth wall overlapping the south one
    /// (x 2000..6000), "Office" inside, "Store" outside any enclosure, two desks and a floor.
    /// </summary>
    sealed class Office
    {
        /// <summary>
        /// The field is initialised before the constructor body, so the model exists before any Run
        /// call below.
        /// </summary>
        public readonly RevitModel M = new();
        public readonly string[] Walls, Desks;
        public readonly string Overlap, OfficeRoom, Store, Floor;
        public Office()
        {
            Walls = Rect(0, 0, 10000, 6000);
            // Lies on the south wall's line from x 2000 to 6000, giving the overlap warning and
            // the fifth wall.
            Overlap = ReadOperationTests.Walls("Level 1", Seg(2000, 0, 6000, 0))[0];
            OfficeRoom = Room(5000, 3000, "Office", "101");
            // (20000, 20000) is outside the rectangle, so this room has no enclosure.
            Store = Room(20000, 20000, "Store", "102");
            Desks = ReadOperationTests.Desks((2000, 2000), (4000, 2000));
            Floor = Ids(Run("create_floor", new { commit = true, level = "Level 1", points = new[] { new { x = 0, y = 0 }, new { x = 10000, y = 0 }, new { x = 10000, y = 6000 }, new { x = 0, y = 6000 } } }))[0];
        }
    }

    [Fact]
    public void Model_info_levels_statistics_and_categories_count_what_was_built()
    {
        // Office gives 5 walls, 1 floor and 2 rooms; Roof is added after the model's own Level 1
        // and Level 2.
        new Office();
        Run("create_levels", new { commit = true, name = "Roof", elevation = 8000 });

        var info = Run("get_model_info");
        Assert.Equal(new[] { "Level 1", "Level 2", "Roof" }, info["levels"]!.Values<string>());
        Assert.Equal(5, (int)info["category_counts"]!["Walls"]!);
        Assert.Equal(1, (int)info["category_counts"]!["Floors"]!);
        Assert.Equal(2, (int)info["category_counts"]!["Rooms"]!);

        var levels = Run("get_levels");
        Assert.Equal(3, (int)levels["count"]!);
        Assert.Equal(8000.0, (double)levels["levels"]![2]!["elevation_mm"]!);
        Assert.Equal("Roof", (string?)levels["levels"]![2]!["name"]);

        var stats = Run("analyze_model_statistics");
        // The two warnings are the unenclosed Store and the overlapping walls, as the next test
        // lists.
        Assert.Equal(2, (int)stats["warnings_count"]!);
        Assert.Equal(2, (int)stats["categories"]!["Furniture"]!);
        Assert.Equal(5, (int)stats["categories"]!["Walls"]!);

        var cats = Run("list_categories")["categories"]!.ToDictionary(c => (string)c["name"]!);
        Assert.Equal(5, (int)cats["Walls"]["count"]!);
        Assert.True((bool)cats["Walls"]["known"]!);
        Assert.Equal(2, (int)cats["Furniture"]["count"]!);
        Assert.Equal(3, (int)cats["Levels"]["count"]!);
    }

    [Fact]
    public void Rooms_warnings_and_the_area_program_follow_the_enclosures()
    {
        var o = new Office();
        // Gives the office room a Department so the by-department figures have a group.
        Run("modify_elements", new { commit = true, element_ids = new[] { o.OfficeRoom }, parameter = "Department", value = "Admin" });

        var rooms = Run("get_rooms")["rooms"]!.ToDictionary(r => (string)r["name"]!);
        // 10 m x 6 m gives 60 m²; the unenclosed Store has 0.
        Assert.Equal(60.0, (double)rooms["Office"]["area_m2"]!);
        Assert.Equal("101", (string?)rooms["Office"]["number"]);
        Assert.Equal(0.0, (double)rooms["Store"]["area_m2"]!);

        var warnings = Run("get_warnings");
        Assert.Equal(2, (int)warnings["count"]!);
        // Keys each warning by its message up to the first '.'.
        var byText = warnings["warnings"]!.ToDictionary(w => ((string)w["message"]!).Split('.')[0], w => w["failing_elements"]!.Values<string>().ToArray());
        Assert.Equal(new[] { o.Store }, byText["Room is not in a properly enclosed region"]);
        Assert.Equal(new[] { o.Walls[0], o.Overlap }, byText["Highlighted walls overlap"]);

        var summary = Run("summarize_warnings");
        Assert.Equal(2, (int)summary["total"]!);
        Assert.Equal(2, (int)summary["group_count"]!);
        // Two groups of one warning each.
        Assert.Equal(1, (int)summary["groups"]![0]!["count"]!);

        var analysis = Run("analyze_rooms");
        Assert.Equal(1, (int)analysis["summary"]!["placed"]!);
        Assert.Equal(1, (int)analysis["summary"]!["unbounded"]!);
        Assert.Equal("Admin", (string?)analysis["by_department"]![0]!["department"]);
        Assert.Equal(60.0, (double)analysis["by_department"]![0]!["area_m2"]!);
        Assert.Equal(new[] { "Store" }, Strs(analysis["issues"]!, "name"));
        Assert.Equal("unbounded", (string?)analysis["issues"]![0]!["state"]);

        // A 50 m² target against 60 m² achieved gives a variance of 60 − 50 = 10.
        var program = Run("area_program", new { targets = new[] { new { department = "Admin", area = 50 } } });
        Assert.Equal(1, (int)program["total_rooms"]!);
        Assert.Equal(60.0, (double)program["by_department"]![0]!["achieved_m2"]!);
        Assert.Equal(10.0, (double)program["by_department"]![0]!["variance_m2"]!);
        Assert.Equal(60.0, (double)program["by_level"]!["Level 1"]!);
    }

    [Fact]
    public void Elements_parameters_selection_types_and_provenance_read_the_placed_elements()
    {
        var o = new Office();
        // Only the second desk gets Mark D2, so the filter below matches it alone.
        Run("modify_elements", new { commit = true, element_ids = new[] { o.Desks[1] }, parameter = "Mark", value = "D2" });

        var els = Run("get_elements", new { category = "Furniture", level = "Level 1", include_parameters = false, filters = new[] { new { parameter = "Mark", @operator = "equals", value = "D2" } } });
        var desk = Assert.Single(els["elements"]!);
        Assert.Equal(o.Desks[1], (string?)desk["element_id"]);
        Assert.Equal("Desk", (string?)desk["family_name"]);
        Assert.Equal("1525 x 762mm", (string?)desk["type_name"]);
        Assert.Equal("Level 1", (string?)desk["level"]);

        var pars = Run("get_element_parameters", new { element_id = o.Walls[0] });
        Assert.Equal("Walls", (string?)pars["category"]);
        var values = pars["parameters"]!.ToDictionary(p => (string)p["name"]!, p => (string)p["value"]!);
        Assert.Equal("32.8084", values["Length"]);          // 10000 mm in feet
        Assert.Equal("9.8425", values["Unconnected Height"]); // 3000 mm
        // Base Constraint reads as the level's element id, the first one get_levels returns.
        Assert.Equal(Strs(Run("get_levels")["levels"]!, "element_id")[0], values["Base Constraint"]);

        // Selecting by category makes both desks the current selection.
        Run("show_elements", new { category = "Furniture", action = "select" });
        var sel = Run("get_selected_elements");
        Assert.Equal(2, (int)sel["count"]!);
        Assert.Equal(o.Desks, Strs(sel["selected_elements"]!, "id"));
        Assert.Equal("1525 x 762mm", (string?)sel["selected_elements"]![0]!["type_name"]);
        Assert.Equal("Desk", (string?)sel["selected_elements"]![0]!["family"]);

        // Length > 5000 mm matches the four outer walls (10000, 6000, 10000, 6000) but not the
        // 4000 mm overlap.
        var q = Run("query_elements", new { category = "Walls", where = new[] { new { name = "Length", op = "gt", value = "5000" } } });
        Assert.Equal(5, (int)q["summary"]!["total_in_category"]!);
        Assert.Equal(4, (int)q["summary"]!["matched"]!);
        Assert.Equal(4, (int)q["summary"]!["by_level"]!["Level 1"]!);
        Assert.DoesNotContain(o.Overlap, Strs(q["sample"]!, "element_id"));

        var doors = Run("get_available_family_types", new { category = "Doors" });
        Assert.Equal("Single-Flush", (string?)Assert.Single(doors["types"]!)["FamilyName"]);
        Assert.Equal("0915 x 2134mm", (string?)doors["types"]![0]!["TypeName"]);

        var usage = Run("type_usage", new { category = "Walls" });
        // Two wall types; the second has no instances.
        Assert.Equal(2, (int)usage["totals"]!["types"]!);
        Assert.Equal(1, (int)usage["totals"]!["unused"]!);
        Assert.Equal("Generic - 200mm", (string?)usage["types"]![0]!["type_name"]);
        Assert.Equal(5, (int)usage["types"]![0]!["instance_count"]!);
        Assert.Equal(0, (int)usage["types"]![1]!["instance_count"]!);

        // "999" matches no element and gets a not found entry in its place; creator is the current
        // OS user.
        var prov = Run("get_element_provenance", new { element_ids = new[] { o.Walls[0], "999" } })["results"]!;
        Assert.Equal(Environment.UserName, (string?)prov[0]!["creator"]);
        Assert.Equal("NotOwned", (string?)prov[0]!["checkout_status"]);
        Assert.Equal("not found", (string?)prov[1]!["error"]);
    }

    [Fact]
    public void Views_sheets_schedules_and_tags_are_read_back()
    {
        // A bare model, without the Office content.
        new RevitModel();
        var walls = Rect(0, 0, 10000, 6000);
        // One wall on Level 2, kept out of the Level 1 results below.
        Walls("Level 2", Seg(0, 0, 4000, 0));
        Run("create_view", new { commit = true, view_type = "3d", name = "Coord 3D" });
        Run("create_view", new { commit = true, view_type = "drafting", name = "Details" });
        Run("create_sheets", new { commit = true, number = "A101", name = "Plans" });
        Run("place_views_on_sheet", new { commit = true, sheet = "A101", views = new[] { "Level 1" } });
        Run("create_schedule", new { commit = true, category = "Walls", name = "Wall Schedule", fields = new[] { "Family and Type", "Length" }, filter = new[] { new { field = "Length", op = "greater", value = "5000" } } });
        Run("apply_view_template", new { commit = true, template = "Architectural Plan", views = new[] { "Level 2" } });

        var views = Run("get_views");
        Assert.Equal(new[] { "Level 1", "Level 2", "{3D}", "Coord 3D", "Details", "Plans", "Wall Schedule" }, Strs(views["views"]!, "name"));
        // The sheet Plans, sixth in the list, carries its number.
        Assert.Equal("A101", (string?)views["views"]![5]!["sheet_number"]);

        var sheet = Assert.Single(Run("get_sheets")["sheets"]!);
        Assert.Equal("Plans", (string?)sheet["name"]);
        Assert.Equal(1, (int)sheet["placed_view_count"]!);

        var info = Run("get_current_view_info");
        Assert.Equal("Level 1", (string?)info["name"]);
        Assert.Equal("FloorPlan", (string?)info["type"]);
        Assert.Equal(100, (int)info["scale"]!);

        var inView = Run("get_current_view_elements")["elements"]!;
        // Only the four Level 1 walls are in the current view; the Level 2 wall is not.
        Assert.Equal(walls, inView.Where(e => (string?)e["category"] == "Walls").Select(e => (string)e["id"]!));

        var unplaced = Run("find_unplaced_views");
        // Six views count here, the sheet not among them; Level 1 is on A101, which leaves five
        // unplaced.
        Assert.Equal(6, (int)unplaced["total_views"]!);
        Assert.Equal(new[] { "Details", "Level 2", "Wall Schedule", "{3D}", "Coord 3D" }, Strs(unplaced["views"]!, "name"));
        // {3D} and Coord 3D are the two 3D views.
        Assert.Equal(2, (int)unplaced["by_type"]!["ThreeD"]!);

        var audit = Run("audit_views");
        Assert.Equal(6, (int)audit["total"]!);
        // Level 2 is the one view given a template above.
        Assert.Equal(1, (int)audit["templated"]!);
        Assert.Equal(5, (int)audit["unplaced"]!);
        var l2 = audit["views"]!.Single(v => (string?)v["name"] == "Level 2");
        Assert.Equal("Architectural Plan", (string?)l2["view_template"]);

        var schedule = Assert.Single(Run("list_schedules")["schedules"]!);
        Assert.Equal("Wall Schedule", (string?)schedule["name"]);
        Assert.Equal(new[] { "Family and Type", "Length" }, schedule["fields"]!.Values<string>());

        // "wall sched" finds Wall Schedule though neither the case nor the full name match.
        var table = Run("read_schedule", new { schedule_name = "wall sched" });
        Assert.Equal(new[] { "Family and Type", "Length" }, table["headers"]!.Values<string>());
        // The Length > 5000 filter keeps the four Level 1 walls and drops the 4000 mm Level 2
        // wall.
        Assert.Equal(4, (int)table["total_rows"]!);
        Assert.Equal(new[] { "10000 mm", "6000 mm", "10000 mm", "6000 mm" }, table["rows"]!.Select(r => (string)r[1]!));
        Assert.Equal("Walls: Generic - 200mm", (string?)table["rows"]![0]![0]);

        Run("tag_elements", new { commit = true, category = "Walls" });
        // Added after tagging, so it is the one untagged wall in the sample.
        var partition = Walls("Level 1", Seg(5000, 0, 5000, 6000))[0];
        var untagged = Run("find_untagged_elements", new { category = "Walls" });
        Assert.Equal(5, (int)untagged["total"]!);
        Assert.Equal(partition, (string?)Assert.Single(untagged["sample"]!)["id"]);
    }

    [Fact]
    public void Quantities_purge_duplicates_and_clashes_come_from_the_geometry()
    {
        var o = new Office();
        // Placed at (5000, 0), across the south wall's line and inside the overlap's x range of
        // 2000 to 6000.
        var straddling = Desks((5000, 0))[0];

        var mats = Run("get_material_quantities")["materials"]!.ToDictionary(x => (string)x["material"]!, x => (double)x["volume_m3"]!);
        Assert.Equal(21.6 + 18.0, mats["Concrete"], 3);        // walls 36 m x 3 m x 0.2 m, floor 10 x 6 x 0.3
        Assert.Equal(3 * 1.525 * 0.762 * 0.73, mats["Wood"], 3);  // three desks
        // Walls alone give 21.6 m³.
        Assert.Equal(21.6, (double)Run("get_material_quantities", new { category = "Walls" })["materials"]![0]!["volume_m3"]!, 3);

        var take = Run("quantity_takeoff", new { category = "Walls" });
        Assert.Equal(5, (int)take["total_count"]!);
        // Lengths 10 + 6 + 10 + 6 + 4 = 36 m; area 36 x 3 = 108 m²; volume 108 x 0.2 = 21.6 m³.
        Assert.Equal(36.0, (double)take["totals"]!["length_m"]!);
        Assert.Equal(108.0, (double)take["totals"]!["area_m2"]!);
        Assert.Equal(21.6, (double)take["totals"]!["volume_m3"]!);
        Assert.Equal("Generic - 200mm", (string?)Assert.Single(take["groups"]!)["key"]);

        // estimate_purge lists unused types without deleting them.
        var purge = Run("estimate_purge");
        var purgeable = Strs(purge["sample"]!, "name");
        Assert.Contains("Interior - 100mm Partition", purgeable);
        Assert.Contains("Generic Beam", purgeable);
        Assert.DoesNotContain("Desk", purgeable);
        Assert.DoesNotContain("Generic - 200mm", purgeable);
        Assert.Equal(2, (int)Run("type_usage", new { category = "Walls" })["totals"]!["types"]!); // nothing was deleted

        // A second family with a type of the same name in Furniture makes one duplicate group.
        var desk2 = Seed(o.M.Doc, new Family { NameV = "Desk 2" });
        Seed(o.M.Doc, new FamilySymbol { NameV = "1525 x 762mm", Cat = BuiltInCategory.OST_Furniture, FamilyId = desk2.Id });
        var dupes = Run("find_duplicate_types");
        Assert.Equal(1, (int)dupes["duplicate_groups"]!);
        var group = dupes["groups"]![0]!;
        Assert.Equal("Furniture", (string?)group["category"]);
        Assert.Equal("1525 x 762mm", (string?)group["name"]);
        Assert.Equal(new[] { "Desk", "Desk 2" }, Strs(group["types"]!, "family"));

        // The straddling desk (1525 x 762 x 730) cuts the south wall and the wall overlapping it.
        var clash = Run("clash_check", new { categories_a = new[] { "Furniture" }, categories_b = new[] { "Walls", "Floors" } });
        // Three desks in set A: the two Office desks and the straddling one.
        Assert.Equal(3, (int)clash["elements_a"]!);
        Assert.Equal(2, (int)clash["clash_count"]!);
        Assert.Equal(new[] { o.Walls[0], o.Overlap }, Strs(clash["clashes"]!, "element_b_id").OrderBy(x => x));
        Assert.Equal(straddling, (string?)clash["clashes"]![0]!["element_a_id"]);
        // Overlap is the desk's 1.525 m length x the wall's 0.2 m thickness x the desk's 0.73 m
        // height.
        Assert.Equal(1.525 * 0.2 * 0.73, (double)clash["clashes"]![0]!["overlap_m3"]!, 4);

        // Walls of Level 1 touching box to box: four corners plus the overlap.
        var boxes = Run("get_clashes", new { level = "Level 1" });
        var pairs = boxes["clashes"]!.Select(c => (string)c["element_1_id"]! + "-" + (string)c["element_2_id"]!).ToList();
        Assert.Equal(5, (int)boxes["total"]!);
        Assert.Contains(o.Walls[0] + "-" + o.Overlap, pairs);
        // The east and west walls are 10 m apart, so their boxes don't meet.
        Assert.DoesNotContain(o.Walls[1] + "-" + o.Walls[3], pairs);
    }

    [Fact]
    public void Groups_options_imports_worksets_and_the_audit_summarise_the_model()
    {
        var o = new Office();
        // Grouping both desks gives one group type with a single instance.
        Run("group_elements", new { commit = true, category = "Furniture", group_name = "Desk Pair" });
        var single = Run("find_singleton_groups");
        Assert.Equal(1, (int)single["singleton_count"]!);
        Assert.Equal("Desk Pair", (string?)single["singletons"]![0]!["group_type"]);

        Run("create_levels", new { commit = true, name = "Roof", elevation = 8000 });
        var ws = Run("list_worksets")["worksets"]!.ToDictionary(w => (string)w["name"]!, w => (int)w["element_count"]!);
        // Level 1, Level 2 and Roof make three elements on the levels workset.
        Assert.Equal(3, ws["Shared Levels and Grids"]);
        Assert.Equal(5 + 2 + 2 + 1 + 1, ws["Workset1"]);   // walls, rooms, desks, floor and the group

        var option = Seed(o.M.Doc, new DesignOption { NameV = "Option A", IsPrimary = true });
        // Moves the first desk into the option, giving one element in options.
        o.M.Doc.GetElement(new ElementId(long.Parse(o.Desks[0]))).OptionId = option.Id;
        var options = Run("list_design_options");
        Assert.Equal("Option A", (string?)Assert.Single(options["design_options"]!)["name"]);
        Assert.True((bool)options["design_options"]![0]!["is_primary"]!);
        Assert.Equal(1, (int)options["elements_in_options"]!);

        // A CAD type and a linked import instance of it.
        var cad = Seed(o.M.Doc, new ElementType { NameV = "site.dwg" });
        Seed(o.M.Doc, new ImportInstance { TypeIdV = cad.Id, IsLinked = true });
        var imports = Run("list_imports");
        Assert.Equal("site.dwg", (string?)Assert.Single(imports["imports"]!)["name"]);
        Assert.Equal(1, (int)imports["linked"]!);
        Assert.Equal(0, (int)imports["imported"]!);

        var audit = Run("model_audit")["findings"]!.ToDictionary(f => (string)f["check"]!);
        Assert.Equal(2, (int)audit["warnings"]["count"]!);
        Assert.Equal(1, (int)audit["rooms"]["detail"]!["no_area"]!);
        // The audit's purgeable count agrees with estimate_purge.
        Assert.Equal((int)Run("estimate_purge")["purgeable_count"]!, (int)audit["purgeable"]["count"]!);
    }

    [Fact]
    public void Link_operations_read_the_linked_document_in_host_space()
    {
        var m = new RevitModel();
        var linked = Host.Open("Linked");
        // Activate picks the document that the following Run calls build in.
        Host.Activate(linked);
        var linkWalls = Rect(0, 0, 10000, 6000);
        Room(5000, 3000, "Lab", "L1");
        Host.Activate(m.Doc);
        var hostWalls = Rect(0, 0, 10000, 6000);
        // Dividing by 304.8 turns millimetres into feet: the link sits 1000 mm east and 2000 mm
        // north.
        Host.Link(m.Doc, linked, Transform.CreateTranslation(new XYZ(1000 / 304.8, 2000 / 304.8, 0)));

        var models = Run("get_linked_models");
        Assert.Equal("Linked.rvt", (string?)Assert.Single(models["link_types"]!)["name"]);
        Assert.True((bool)models["link_types"]![0]!["is_loaded"]!);
        Assert.True((bool)models["instances"]![0]!["has_document"]!);

        var links = Run("get_links");
        Assert.EndsWith("Linked.rvt", (string?)links["link_types"]![0]!["path"]);
        Assert.Equal(1, (int)links["stats"]!["total_instances"]!);
        // The new link instance is not pinned.
        Assert.Equal(1, (int)links["stats"]!["unpinned_instances"]!);

        // Over 8000 mm leaves the two 10 m walls, south [0] and north [2].
        var q = Run("query_linked_elements", new { link = "Linked", category = "Walls", where = new[] { new { name = "Length", op = "gt", value = "8000" } } });
        Assert.Equal(4, (int)q["summary"]!["total_in_category"]!);
        Assert.Equal(new[] { linkWalls[0], linkWalls[2] }, Strs(q["sample"]!, "element_id"));

        var cmp = Run("compare_models", new { link = "Linked" });
        var diff = cmp["differences"]!.ToDictionary(d => (string)d["category"]!, d => (int)d["delta"]!);
        // Deltas are host minus link: the host has no room against the link's Lab (−1) and one
        // link instance against none (+1); walls are equal at four each and so absent.
        Assert.Equal(-1, diff["Rooms"]);
        Assert.Equal(1, diff["RVT Links"]);
        Assert.False(diff.ContainsKey("Walls"));

        var coords = Run("coordinate_audit");
        var off = Assert.Single(coords["links"]!)["origin_offset_mm"]!;
        // The offset comes back in millimetres, matching the translation above.
        Assert.Equal(1000.0, (double)off["east_west"]!);
        Assert.Equal(2000.0, (double)off["north_south"]!);

        // The shifted rectangle crosses the host's east and north walls at two 200 x 200 mm corners.
        var clash = Run("clash_check", new { categories_a = new[] { "Walls" }, categories_b = new[] { "Walls" }, link = "Linked" });
        Assert.Equal(4, (int)clash["elements_b"]!);
        Assert.Equal(2, (int)clash["clash_count"]!);
        // Each corner overlap is 0.2 x 0.2 x 3 m = 0.12 m³, and two give 0.24.
        Assert.Equal(0.24, (double)clash["total_overlap_m3"]!, 6);
        // The host's east and north walls meet the link's south and west walls: the link's south
        // wall at y 2000 runs past x 10000, and its west wall at x 1000 runs past y 6000.
        Assert.Equal(new[] { hostWalls[1], hostWalls[2] }, Strs(clash["clashes"]!, "element_a_id").OrderBy(x => x));
        Assert.Equal(new[] { linkWalls[0], linkWalls[3] }, Strs(clash["clashes"]!, "element_b_id").OrderBy(x => x));
    }
}
