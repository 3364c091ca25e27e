/*
 * Exercises the add-in's write operations by name through RevitModel.Run, with anonymous objects
 * as requests and JObject replies. Most tests first call an operation without commit, check that
 * it returns a preview and leaves the model unchanged, then repeat it with commit:true. They then
 * read the result back through query_elements, get_levels, get_rooms or get_element_parameters.
 * The helpers Query, Ids, Param and SampleParam pull ids and displayed values out of those
 * replies, and Box and Rect give a shared 6000 by 4000 mm rectangle. Each test constructs a new
 * RevitModel before its first call, since Run itself takes no document.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZALLARIA.Tests.Revit;

/// <summary>
/// The operations that create or change model elements, run through OperationRouter on a stand-in
/// document: each builds its model with the add-in's own operations, commits, and reads the change
/// back with a read operation.
/// </summary>
public class WriteOperationTests
{
    /// <summary>
    /// Forwards to RevitModel.Run, so every call goes to whichever document the current RevitModel
    /// or Host has made active.
    /// </summary>
    internal static JObject Run(string action, object? p = null) => RevitModel.Run(action, p);

    /// <summary>
    /// Passes an empty where array when no filter is given, so the request always carries the key;
    /// include_parameters adds each sample's parameter list for SampleParam.
    /// </summary>
    internal static JToken Query(string category, object? where = null, bool parameters = false)
        => Run("query_elements", new { category, where = where ?? Array.Empty<object>(), include_parameters = parameters });

    /// <summary>
    /// Create replies differ in key name, so each entry of "created" is read as "id" first and
    /// falls back to "element_id".
    /// </summary>
    internal static string[] Ids(JObject reply) =>
        reply["created"]!.Select(c => (string)(c["id"] ?? c["element_id"])!).ToArray();

    /// <summary>A parameter's value as get_element_parameters shows it.</summary>
    internal static string? Param(string id, string name) =>
        (string?)Run("get_element_parameters", new { element_id = id })["parameters"]!.FirstOrDefault(p => (string?)p["name"] == name)?["value"];

    /// <summary>
    /// Unlike Param, this uses First, so a name missing from the i-th sample throws rather than
    /// returning null; the query must have been made with parameters: true.
    /// </summary>
    internal static string? SampleParam(JToken query, int i, string name) =>
        (string?)query["sample"]![i]!["parameters"]!.First(p => (string?)p["name"] == name)["value"];

    /// <summary>
    /// Four wall segments in millimetres tracing a closed 6000 by 4000 rectangle from the origin:
    /// south, east, north, then west, so create_rooms can find one enclosed region.
    /// </summary>
    static readonly object[] Segments =
    {
        new { start_x = 0, start_y = 0, end_x = 6000, end_y = 0 }, new { start_x = 6000, start_y = 0, end_x = 6000, end_y = 4000 },
        new { start_x = 6000, start_y = 4000, end_x = 0, end_y = 4000 }, new { start_x = 0, start_y = 4000, end_x = 0, end_y = 0 },
    };

    /// <summary>
    /// Commits the rectangle as 3000 mm walls and returns their ids in segment order, so index 0 is
    /// the 6000 mm south wall from (0,0) to (6000,0).
    /// </summary>
    internal static string[] Box(string level = "Level 1") => Ids(Run("create_walls", new { level, height_mm = 3000, commit = true, segments = Segments }));

    /// <summary>
    /// The same rectangle's corners as boundary points for floors, ceilings and roofs; its
    /// perimeter is 2 × (6000 + 4000) = 20000 mm.
    /// </summary>
    static readonly object[] Rect = { new { x = 0, y = 0 }, new { x = 6000, y = 0 }, new { x = 6000, y = 4000 }, new { x = 0, y = 4000 } };

    [Fact]
    public void Levels_and_grids_preview_without_touching_the_model_then_commit()
    {
        _ = new RevitModel();
        var levels = new[] { new { name = "L3", elevation = 8000 }, new { name = "L4", elevation = 12000 } };

        // Without commit the reply is a preview naming the levels, and get_levels still reports
        // only the model's two starting levels.
        var preview = Run("create_levels", new { levels });
        Assert.Equal("preview", (string?)preview["mode"]);
        Assert.Equal(new[] { "L3", "L4" }, preview["levels"]!.Select(l => (string?)l["name"]));
        Assert.Equal(2, (int)Run("get_levels")["count"]!);

        Assert.Equal(new[] { "L3", "L4" }, Run("create_levels", new { levels, commit = true })["created"]!.Select(l => (string?)l["name"]));
        Assert.Equal(16000.0, (double)Run("create_level", new { name = "Roof", elevation = 16000, commit = true })["created"]![0]!["elevation"]!);
        var read = Run("get_levels")["levels"]!;
        // Levels come back ordered by elevation: Level 1 at 0 and Level 2 at 4000 from the
        // starting model, then the three added.
        Assert.Equal(new[] { "Level 1", "Level 2", "L3", "L4", "Roof" }, read.Select(l => (string?)l["name"]));
        Assert.Equal(new[] { 0.0, 4000, 8000, 12000, 16000 }, read.Select(l => (double)l["elevation_mm"]!));

        var grids = new[] { new { name = "A", start_x = 0, start_y = 0, end_x = 0, end_y = 10000 }, new { name = "B", start_x = 6000, start_y = 0, end_x = 6000, end_y = 10000 } };
        Assert.Equal(2, (int)Run("create_grids", new { grids })["count"]!);
        // The grid preview counts two grids yet the model still holds none until the commit call
        // below.
        Assert.Equal(0, (int)Query("grids")["summary"]!["matched"]!);
        Assert.Equal(new[] { "A", "B" }, Run("create_grids", new { grids, commit = true })["created"]!.Select(g => (string?)g["name"]));
        Assert.Equal("C", (string?)Run("create_grid", new { name = "C", start_x = 12000, start_y = 0, end_x = 12000, end_y = 10000, commit = true })["created"]![0]!["name"]);
        Assert.Equal(3, (int)Query("grids")["summary"]!["matched"]!);
    }

    [Fact]
    public void Walls_rooms_floors_ceilings_and_roofs_are_created_where_asked()
    {
        _ = new RevitModel();
        // The preview note counts the segments it would build and tells the caller to re-call with
        // commit.
        Assert.Equal("Preview only — would create 4 walls. Re-call with commit:true.", (string?)Run("create_walls", new { level = "Level 1", segments = Segments })["note"]);
        Assert.Equal(4, Box().Length);
        var walls = Query("walls", parameters: true);
        Assert.Equal(4, (int)walls["summary"]!["by_level"]!["Level 1"]!);
        // Sample order matches creation order, so the lengths alternate 6000 and 4000 mm around
        // the rectangle.
        Assert.Equal(new[] { "6000mm", "4000mm", "6000mm", "4000mm" }, Enumerable.Range(0, 4).Select(i => SampleParam(walls, i, "Length")));
        Assert.Equal("3000mm", SampleParam(walls, 0, "Unconnected Height"));

        // Given only a level, create_rooms places rooms in enclosed regions; the four walls form
        // one, so Level 1 gets exactly one room.
        var auto = Run("create_rooms", new { level = "Level 1", commit = true });
        Assert.Equal(1, (int)auto["by_level"]!["Level 1"]!);
        // Level 2 has no walls, so this room is placed by an explicit point in single mode with
        // its name and number.
        Run("create_room", new { mode = "single", level = "Level 2", x = 1000, y = 1000, name = "Office", number = "201", commit = true });
        var rooms = Run("get_rooms")["rooms"]!;
        Assert.Equal(new[] { "Level 1", "Level 2" }, rooms.Select(r => (string?)r["level_name"]));
        // The Level 1 room fills the wall rectangle: 6 m × 4 m = 24 m², compared to three
        // decimals.
        Assert.Equal(24.0, (double)rooms[0]!["area_m2"]!, 3);
        Assert.Equal(("Office", "201"), ((string?)rooms[1]!["name"], (string?)rooms[1]!["number"]));

        Assert.Equal("Generic 300mm", (string?)Run("create_floor", new { level = "Level 1", points = Rect, commit = true })["created"]![0]!["type"]);
        // Only the first three corners are passed, giving a triangle (0,0), (6000,0), (6000,4000).
        Run("create_surface_based_element", new { level = "Level 2", points = Rect.Take(3), commit = true });
        var floors = Query("floors", parameters: true);
        Assert.Equal(new[] { "Level 1", "Level 2" }, floors["sample"]!.Select(f => (string?)f["level"]));
        // The triangle's perimeter is 6000 + 4000 + √(6000² + 4000²) ≈ 6000 + 4000 + 7211 = 17211
        // mm, against 20000 mm for the full rectangle.
        Assert.Equal(new[] { "20000mm", "17211mm" }, Enumerable.Range(0, 2).Select(i => SampleParam(floors, i, "Perimeter")));

        var ceiling = Run("create_ceiling", new { level = "Level 1", points = Rect });
        Assert.Equal("preview", (string?)ceiling["mode"]);
        // The ceiling preview left the model untouched, so no ceilings match yet.
        Assert.Equal(0, (int)Query("ceilings")["summary"]!["matched"]!);
        Assert.Equal("Generic Ceiling", (string?)Run("create_ceiling", new { level = "Level 1", points = Rect, commit = true })["created"]![0]!["type_name"]);
        Assert.Equal("Generic - 400mm", (string?)Run("create_roof", new { level = "Level 2", points = Rect, commit = true })["created"]![0]!["type_name"]);
        Assert.Equal("Generic Ceiling", (string?)Query("ceilings")["sample"]![0]!["type_name"]);
        Assert.Equal("Level 2", (string?)Query("roofs")["sample"]![0]!["level"]);
    }

    [Fact]
    public void Families_are_placed_at_points_along_lines_and_in_hosts()
    {
        _ = new RevitModel();
        // Only the south wall's id is kept; it hosts the door later in this test.
        var wall = Box()[0];

        var points = new[] { new { x = 1000, y = 1000 }, new { x = 3000, y = 1000 } };
        // Without commit, place_family reports how many placements it would make, one per point.
        Assert.Equal(2, (int)Run("place_family", new { family_name = "Desk", level = "Level 1", points })["count"]!);
        Assert.Equal(2, Ids(Run("place_family", new { family_name = "Desk", level = "Level 1", commit = true, points })).Length);
        Run("create_point_based_element", new { family_name = "Desk", x = 5000, y = 3000, level = "Level 1", commit = true });
        var desks = Query("furniture");
        // All three desks, two placed by points and one by create_point_based_element, share one
        // type name.
        Assert.Equal(3, (int)desks["summary"]!["by_type"]!["1525 x 762mm"]!);
        Assert.All(desks["sample"]!, d => Assert.Equal(("Desk", "Level 1"), ((string?)d["family_name"], (string?)d["level"])));

        // This call carries no commit flag, yet the framing query below finds the beam, so
        // create_line_based_element writes to the model directly.
        var beam = Run("create_line_based_element", new { family_name = "Generic Beam", start_x = 0, start_y = 0, start_z = 3000, end_x = 6000, end_y = 0, end_z = 3000, level = "Level 2" });
        Assert.True((bool)beam["success"]!);
        var framing = Query("structural framing", parameters: true);
        Assert.Equal((string?)beam["element_id"], (string?)framing["sample"]![0]!["element_id"]);
        Assert.Equal("Level 2", (string?)framing["sample"]![0]!["level"]);
        // The beam runs from (0,0) to (6000,0) at 3000 mm height, so its length reads 6000 mm.
        Assert.Equal("6000mm", SampleParam(framing, 0, "Length"));

        var door = new { family_name = "Single-Flush", host_id = wall, level = "Level 1" };
        // The preview lists the hosted instance with its host's category while the model still has
        // no doors.
        Assert.Equal("Walls", (string?)Run("place_hosted_family", door)["hosted_instances"]![0]!["host_category"]);
        Assert.Equal(0, (int)Query("doors")["summary"]!["matched"]!);
        // The door request is rebuilt with commit added, since anonymous objects cannot be
        // changed.
        var placed = Run("place_hosted_family", new { door.family_name, door.host_id, door.level, commit = true })["created"]![0]!;
        Assert.Equal(("0915 x 2134mm", wall), ((string?)placed["type_name"], (string?)placed["host_id"]));
        // The door sits at the wall's midpoint (3 m, 0) with its box centred 1067 mm up.
        var door3m = Query("doors", new[] { new { kind = "distance_from_origin", op = "lt", value = 3.2 } });
        // From (3000, 0, 1067) the distance to the origin is √(3² + 1.067²) ≈ 3.18 m, just under
        // the 3.2 m limit, so the committed door is what the filter finds.
        Assert.Equal((string?)placed["element_id"], (string?)door3m["sample"]![0]!["element_id"]);
    }

    [Fact]
    public void Pipes_and_ducts_take_their_system_type_and_diameter()
    {
        _ = new RevitModel();
        // The short system name "cold" resolves to the full system type Domestic Cold Water.
        var pipe = Run("create_pipe", new { start = new { x = 0, y = 0, z = 2500 }, end = new { x = 5000, y = 0, z = 2500 }, diameter_mm = 50, system_type = "cold", commit = true })["created"]![0]!;
        Assert.Equal("Domestic Cold Water", (string?)pipe["system_type"]);
        // No system type is given for the duct; the reply shows Supply Air as type and Default as
        // curve type.
        var duct = Run("create_duct", new { start = new { x = 0, y = 1000, z = 2800 }, end = new { x = 5000, y = 1000, z = 2800 }, diameter_mm = 300, commit = true })["created"]![0]!;
        Assert.Equal(("Supply Air", "Default"), ((string?)duct["type"], (string?)duct["curve_type"]));

        var pipes = Query("pipes", parameters: true);
        var ducts = Query("ducts", parameters: true);
        // The pipe at 2500 mm height, with no level given, is assigned Level 1.
        Assert.Equal(("50mm", "5000mm", "Level 1"), (SampleParam(pipes, 0, "Diameter"), SampleParam(pipes, 0, "Length"), (string?)pipes["sample"]![0]!["level"]));
        Assert.Equal(("300mm", "5000mm"), (SampleParam(ducts, 0, "Diameter"), SampleParam(ducts, 0, "Length")));
    }

    [Fact]
    public void Parameters_are_written_by_batch_mutation_external_data_new_types_and_project_parameters()
    {
        _ = new RevitModel();
        var wall = Box()[0];
        // Two desks are committed so the batch edits below can count them by category.
        var desks = Ids(Run("place_family", new { family_name = "Desk", level = "Level 1", commit = true, points = new[] { new { x = 1000, y = 1000 }, new { x = 3000, y = 1000 } } }));

        // On a machine whose numbers use a decimal comma, the request's "2.5" still reads as 2.5.
        var culture = CultureInfo.CurrentCulture;
        // Switched to a culture that writes decimals with a comma, and restored in the finally
        // block so later code keeps the original culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // This update carries no commit flag and the values read back below, so
            // update_parameters writes directly; an empty unit leaves the text value as given.
            var up = Run("update_parameters", new { updates = new[] { new { element_id = wall, parameter_name = "Comments", value = "north", unit = "" }, new { element_id = wall, parameter_name = "Unconnected Height", value = "2.5", unit = "m" } } });
            Assert.Equal((2, 0), ((int)up["updated"]!, (int)up["failed"]!));
            // Unconnected Height reads back in internal feet: 2.5 m ÷ 0.3048 m per foot ≈ 8.2021.
            Assert.Equal(("north", "8.2021"), (Param(wall, "Comments"), Param(wall, "Unconnected Height")));
        }
        finally { CultureInfo.CurrentCulture = culture; }

        var set = new { category = "furniture", mutation = "set_parameter", parameter = "Comments", value = "desk" };
        Assert.Equal(2, (int)Run("modify_elements", set)["affected"]!);
        // The uncommitted set_parameter counted two desks but changed neither, so Comments stays
        // empty.
        Assert.Equal("", Param(desks[0], "Comments"));
        Assert.Equal(2, (int)Run("modify_elements", new { set.category, set.mutation, set.parameter, set.value, commit = true })["affected"]!);
        Assert.Equal(2, (int)Query("furniture", new[] { new { name = "Comments", op = "eq", value = "desk" } })["summary"]!["matched"]!);

        Run("update_parameters", new { updates = new[] { new { element_id = desks[1], parameter_name = "Mark", value = "OF-002" } } });
        // The first key differs only in case from the Mark "OF-002" set above; the second matches
        // no desk.
        var rows = new object[] { new { key = "of-002", updates = new { Comments = "from sheet" } }, new { key = "OF-404", updates = new { Comments = "x" } } };
        var ext = Run("apply_external_data", new { key_parameter = "Mark", category = "furniture", rows, commit = true });
        // The lower-case key still matched desks[1], so key matching ignores case; one row matched
        // and one change was made.
        Assert.Equal((1, 1), ((int)ext["matched_rows"]!, (int)ext["changes"]!));
        Assert.Equal(new[] { "OF-404" }, ext["unmatched_keys"]!.Select(k => (string?)k));
        // desks[0] keeps the "desk" comment from the batch edit; only desks[1] takes the sheet's
        // value.
        Assert.Equal(("desk", "from sheet"), (Param(desks[0], "Comments"), Param(desks[1], "Comments")));

        var dup = Run("duplicate_type", new { category = "walls", type_name = "Generic - 200mm", new_name = "Generic - 250mm", set_parameters = new[] { new { name = "Type Mark", value = "W250" } }, commit = true });
        // The new type's id comes from element_id, and its Type Name and Type Mark are read back
        // through it.
        var dupId = (string)dup["element_id"]!;
        Assert.Equal(("Generic - 250mm", "W250"), (Param(dupId, "Type Name"), Param(dupId, "Type Mark")));
        // Duplicating to a name that now exists fails with an error mentioning "already" instead
        // of creating a second type.
        Assert.Contains("already", (string?)Run("duplicate_type", new { category = "walls", type_name = "Generic - 200mm", new_name = "Generic - 250mm", commit = true })["error"]);

        var pp = new { name = "Fire Rating", categories = new[] { "walls", "doors", "nonsense" } };
        // The unknown category "nonsense" is dropped from the preview; walls and doors are kept.
        Assert.Equal(new[] { "walls", "doors" }, Run("create_project_parameter", pp)["categories"]!.Select(c => (string?)c));
        // After only the preview, walls have no Fire Rating at all, so Param finds no such name
        // and returns null.
        Assert.Null(Param(wall, "Fire Rating"));
        Assert.True((bool)Run("create_project_parameter", new { pp.name, pp.categories, commit = true })["success"]!);
        Assert.Equal((1, "EI60"), ((int)Run("update_parameters", new { updates = new[] { new { element_id = wall, parameter_name = "Fire Rating", value = "EI60" } } })["updated"]!, Param(wall, "Fire Rating")));
        // Furniture was not among the bound categories, so desks still lack the parameter.
        Assert.Null(Param(desks[0], "Fire Rating"));

        // Copies between a length and an integer go through the shown value: 6000 mm is 6000.
        Run("create_project_parameter", new { name = "Count", type = "integer", categories = new[] { "walls" }, commit = true });
        // Span is a length parameter, so values written to it are held in internal feet.
        Run("create_project_parameter", new { name = "Span", type = "length", categories = new[] { "walls" }, commit = true });
        Run("modify_elements", new { element_ids = new[] { wall }, mutation = "copy_parameter", from_parameter = "Length", parameter = "Count", commit = true });
        Run("modify_elements", new { element_ids = new[] { wall }, mutation = "copy_parameter", from_parameter = "Count", parameter = "Span", commit = true });
        // The 6000 mm Length lands in Count as the integer 6000; copied on to Span, 6000 is taken
        // as millimetres and shows as 6000 ÷ 304.8 ≈ 19.6850 feet.
        Assert.Equal(("6000", "19.6850"), (Param(wall, "Count"), Param(wall, "Span")));
    }

    [Fact]
    public void Transforms_move_rotate_mirror_copy_and_array()
    {
        _ = new RevitModel();
        // Two parallel 6000 mm walls, 3000 mm apart, that do not touch.
        var walls = Ids(Run("create_walls", new { level = "Level 1", commit = true, segments = new[] { new { start_x = 0, start_y = 0, end_x = 6000, end_y = 0 }, new { start_x = 0, start_y = 3000, end_x = 6000, end_y = 3000 } } }));
        var desk = Ids(Run("place_family", new { family_name = "Desk", x = 1000, y = 1000, level = "Level 1", commit = true }))[0];
        // Matches elements more than 9 m from the origin; the desk at (1000,1000) is about 1.4 m
        // away.
        var far = new[] { new { kind = "distance_from_origin", op = "gt", value = 9 } };

        Assert.Equal("preview", (string?)Run("transform_elements", new { element_ids = new[] { desk }, operation = "move", dx = 10000 })["mode"]);
        Assert.Equal(0, (int)Query("furniture", far)["summary"]!["matched"]!);
        // Moved 10000 mm along x, the desk sits at (11000,1000), about 11.05 m out, so the far
        // filter now finds it.
        Assert.Equal(1, (int)Run("transform_elements", new { element_ids = new[] { desk }, operation = "move", dx = 10000, commit = true })["affected"]!);
        Assert.Equal(desk, (string?)Query("furniture", far)["sample"]![0]!["element_id"]);

        // Turned 90 degrees about its midpoint, the second wall crosses the first.
        Assert.Equal(0, (int)Run("clash_check", new { categories_a = new[] { "walls" }, categories_b = new[] { "walls" } })["clash_count"]!);
        // The second wall's midpoint is (3000,3000); turned 90°, it runs from (3000,0) to
        // (3000,6000), reaching the first wall's line.
        Run("transform_elements", new { element_ids = new[] { walls[1] }, operation = "rotate", angle = 90, commit = true });
        var clash = Run("clash_check", new { categories_a = new[] { "walls" }, categories_b = new[] { "walls" } });
        Assert.Equal((walls[0], walls[1]), ((string?)clash["clashes"]![0]!["element_a_id"], (string?)clash["clashes"]![0]!["element_b_id"]));

        Assert.Equal(1, (int)Run("transform_elements", new { element_ids = new[] { desk }, operation = "mirror", mirror_axis = "y", commit = true })["affected"]!);
        // The count rises to two: the mirrored desk near (-11000,1000) is also about 11 m out, and
        // the moved desk remains.
        Assert.Equal(2, (int)Query("furniture", far)["summary"]!["matched"]!);

        var copy = Run("transform_elements", new { element_ids = new[] { walls[0] }, operation = "copy", dy = 20000, commit = true });
        // array_count 3 yields two new walls, at -20000 and -40000 mm, so the count includes the
        // source element.
        var array = Run("transform_elements", new { element_ids = new[] { walls[0] }, operation = "array", dy = -20000, array_count = 3, commit = true });
        Assert.Equal((1, 2), (copy["created_ids"]!.Count(), array["created_ids"]!.Count()));
        // Only the copy at +20000 mm and the two arrayed walls lie beyond 19 m; the originals are
        // within about 6.7 m.
        var farWalls = Query("walls", new[] { new { kind = "distance_from_origin", op = "gt", value = 19 } })["sample"]!.Select(w => (string?)w["element_id"]);
        Assert.Equal(copy["created_ids"]!.Concat(array["created_ids"]!).Select(i => (string?)i), farWalls);
        // Two original walls, one copy and two arrayed walls give five.
        Assert.Equal(5, (int)Query("walls")["summary"]!["matched"]!);
    }

    [Fact]
    public void Types_flips_pins_groups_and_worksets_change_on_commit()
    {
        // The RevitModel is kept here because Seed needs its document.
        var m = new RevitModel();
        var walls = Box();
        var desk = Ids(Run("place_family", new { family_name = "Desk", x = 1000, y = 1000, level = "Level 1", commit = true }))[0];
        // The door is placed on the south wall without a level and is later used to check
        // flipping.
        var door = (string)Run("place_hosted_family", new { family_name = "Single-Flush", host_id = walls[0], commit = true })["created"]![0]!["element_id"]!;

        var change = Run("change_type", new { category = "walls", element_ids = new[] { walls[0] }, target_type = "Interior - 100mm Partition", commit = true });
        // Each sample row records the type the element held before the change.
        Assert.Equal("Generic - 200mm", (string?)change["sample"]![0]!["from"]);
        var byType = Query("walls")["summary"]!["by_type"]!;
        Assert.Equal((3, 1), ((int)byType["Generic - 200mm"]!, (int)byType["Interior - 100mm Partition"]!));
        // A type of the same name in another family is another type: the desk switches to the first one found.
        var desk2 = ReadOperationTests.Seed(m.Doc, new Family { NameV = "Desk 2" });
        ReadOperationTests.Seed(m.Doc, new FamilySymbol { NameV = "1525 x 762mm", Cat = BuiltInCategory.OST_Furniture, FamilyId = desk2.Id });
        // Desk 2 has a type named like Desk's own type, so the same name now refers to two types.
        var other = Ids(Run("place_family", new { family_name = "Desk 2", x = 3000, y = 1000, level = "Level 1", commit = true }))[0];
        Assert.Equal(1, (int)Run("change_type", new { category = "furniture", element_ids = new[] { other }, target_type = "1525 x 762mm", commit = true })["affected"]!);
        // Switching Desk 2's instance to the shared type name moved it to the Desk family, the
        // first type found with that name.
        Assert.Equal("Desk", (string?)Run("query_elements", new { element_ids = new[] { other } })["sample"]![0]!["family_name"]);

        var flip = Run("flip_elements", new { element_ids = new[] { door, desk, walls[1] }, flip = "hand", commit = true });
        // Three ids match but only the door can be hand-flipped, so one is affected and the door
        // is the sample.
        Assert.Equal((3, 1, door), ((int)flip["matched"]!, (int)flip["affected"]!, (string?)flip["sample"]![0]!["id"]));
        // The desk family cannot hand-flip, and the wall is not a family instance; both are
        // reported in skipped with their reasons.
        Assert.Equal(new[] { "cannot hand this instance", "not a family instance" }, flip["skipped"]!.Select(s => (string?)s["reason"]));

        var pinned = new[] { new { kind = "pinned", value = true } };
        Assert.Equal(2, (int)Run("pin_elements", new { element_ids = walls.Take(2) })["affected"]!);
        // The uncommitted pin counted two walls but pinned neither.
        Assert.Equal(0, (int)Query("walls", pinned)["summary"]!["matched"]!);
        Assert.Equal(2, (int)Run("pin_elements", new { element_ids = walls.Take(2), commit = true })["affected"]!);
        Assert.Equal(walls.Take(2), Query("walls", pinned)["sample"]!.Select(w => (string)w["element_id"]!));
        // Moving a pinned wall is not applied; the wall appears in skipped with the element's
        // error text.
        Assert.Equal("The element is pinned.", (string?)Run("transform_elements", new { element_ids = new[] { walls[0] }, dx = 1000, commit = true })["skipped"]![0]!["error"]);

        var group = Run("group_elements", new { element_ids = walls.Skip(2), group_name = "Back walls", commit = true });
        // The reply's group_id is looked up like any element to read its category and name.
        var g = Run("query_elements", new { element_ids = new[] { (string)group["group_id"]! } })["sample"]![0]!;
        Assert.Equal(("Model Groups", "Back walls"), ((string?)g["category"], (string?)g["type_name"]));
        // Grouping needs at least two elements, so a single desk is refused.
        Assert.Contains("at least 2", (string?)Run("group_elements", new { element_ids = new[] { desk } })["error"]);

        var ws = Run("set_workset", new { category = "furniture", workset = "shared levels and grids", commit = true });
        // The workset name is given in lower case and still resolves, so workset lookup ignores
        // case; the desk started in Workset1.
        Assert.Equal(("Workset1", "Shared Levels and Grids"), ((string?)ws["sample"]![0]!["from_workset"], (string?)ws["sample"]![0]!["to_workset"]));
        Assert.Equal(desk, (string?)Query("furniture", new[] { new { name = "Workset", op = "eq", value = "1" } })["sample"]![0]!["element_id"]);
        // An unknown workset name returns the list of available worksets instead of a change.
        Assert.Equal(new[] { "Shared Levels and Grids", "Workset1" }, Run("set_workset", new { workset = "Nope" })["available"]!.Select(n => (string?)n));
    }

    [Fact]
    public void Deletes_remove_elements_with_their_dependents_and_purge_removes_unused_types()
    {
        _ = new RevitModel();
        var walls = Box();
        // The door is hosted in walls[0], so removing that wall later also removes the door.
        Run("place_hosted_family", new { family_name = "Single-Flush", host_id = walls[0], commit = true });

        Assert.Equal(1, (int)Run("delete_element", new { element_ids = new[] { walls[3] } })["affected"]!);
        // The preview counted one wall to delete, but all four remain.
        Assert.Equal(4, (int)Query("walls")["summary"]!["matched"]!);
        Assert.Equal(1, (int)Run("delete_element", new { element_ids = new[] { walls[3] }, commit = true })["affected"]!);
        Assert.Equal(walls.Take(3), Query("walls")["sample"]!.Select(w => (string)w["element_id"]!));

        var del = Run("delete_elements", new { category = "walls", where = new[] { new { name = "Length", op = "gt", value = "5000", unit = "mm" } }, commit = true });
        // walls[0] and walls[2] are 6000 mm, over the 5000 mm limit, while walls[1] is 4000 mm;
        // the door on walls[0] counts as one dependent removed.
        Assert.Equal((2, 1), ((int)del["affected"]!, (int)del["dependents_also_removed"]!));
        Assert.Equal(new[] { walls[1] }, Query("walls")["sample"]!.Select(w => (string)w["element_id"]!));
        Assert.Equal(0, (int)Query("doors")["summary"]!["matched"]!);

        // The duplicated type Spare has no instances, so it is something purge can remove.
        var dup = (string)Run("duplicate_type", new { category = "walls", type_name = "Generic - 200mm", new_name = "Spare", commit = true })["element_id"]!;
        var preview = Run("purge_unused");
        var count = (int)preview["purgeable_count"]!;
        Assert.Contains(dup, preview["sample"]!.Select(s => (string)s["id"]!));
        // Calling the preview a second time gives the same count, so the preview changes nothing.
        Assert.Equal(count, (int)Run("purge_unused")["purgeable_count"]!);
        // The commit may remove at least as many as the preview counted.
        Assert.True((int)Run("purge_unused", new { commit = true })["affected"]! >= count);
        Assert.Equal(0, (int)Run("purge_unused")["purgeable_count"]!);
        // Once purged, the type's id is reported under missing_ids rather than returned as an
        // element.
        Assert.Equal(dup, (string?)Run("query_elements", new { element_ids = new[] { dup } })["diagnostics"]!["missing_ids"]![0]);
    }

    [Fact]
    public void Copy_from_link_brings_the_linked_walls_into_the_host_where_the_link_sits()
    {
        var m = new RevitModel();
        // A second document is opened and activated so Run builds the linked walls in it instead
        // of the host.
        var linked = Host.Open("Linked");
        Host.Activate(linked);
        var linkedWalls = Ids(Run("create_walls", new { level = "Level 1", commit = true, segments = new[] { new { start_x = 0, start_y = 0, end_x = 5000, end_y = 0 }, new { start_x = 0, start_y = 3000, end_x = 5000, end_y = 3000 } } }));
        Host.Activate(m.Doc);
        // The link is placed 10000 mm along x, with the millimetres divided by 304.8 to get the
        // feet that XYZ takes.
        Host.Link(m.Doc, linked, Transform.CreateTranslation(new XYZ(10000 / 304.8, 0, 0)));

        var preview = Run("copy_from_link", new { link = "Linked", category = "walls" });
        // The link is identified in replies by its file name and instance number; the preview
        // samples the walls' ids inside the linked document.
        Assert.Equal((2, "Linked.rvt : 1"), ((int)preview["matched"]!, (string?)preview["link"]));
        Assert.Equal(linkedWalls, preview["sample"]!.Select(s => (string)s["element_id"]!));
        Assert.Equal(0, (int)Query("walls")["summary"]!["matched"]!);

        var copied = Run("copy_from_link", new { link = "Linked", category = "walls", commit = true });
        Assert.Equal(2, (int)copied["copied"]!);
        // The copies sit at x 10000–15000 mm, beyond 10 m from the origin, so the filter picks
        // only them.
        var host = Query("walls", new[] { new { kind = "distance_from_origin", op = "gt", value = 10 } }, parameters: true);
        Assert.Equal(copied["copied_ids"]!.Select(i => (string?)i), host["sample"]!.Select(w => (string?)w["element_id"]));
        // A copy keeps the source wall's level name, type and 5000 mm length.
        Assert.Equal(("Level 1", "Generic - 200mm", "5000mm"), ((string?)host["sample"]![0]!["level"], (string?)host["sample"]![0]!["type_name"], SampleParam(host, 0, "Length")));
        Assert.Equal(2, (int)Query("walls")["summary"]!["matched"]!);
        // A link name that matches nothing returns an error rather than an empty result.
        Assert.Contains("No Revit link", (string?)Run("copy_from_link", new { link = "Elsewhere" })["error"]);
    }

    [Fact]
    public void Send_code_runs_csharp_against_the_active_document_and_answers_compile_errors_with_usage()
    {
        _ = new RevitModel();
        Run("create_level", new { name = "L3", elevation = 8000, commit = true });

        // The result is returned as serialized JSON, so a string comes back with its quotes.
        Assert.Equal("\"Project1\"", (string?)Run("send_code_to_revit", new { code = "return Doc.Title;" })["result"]);
        // Level 1, Level 2 and the L3 committed above make three levels.
        Assert.Equal("3", (string?)Run("send_code_to_revit", new { code = "return new FilteredElementCollector(Doc).OfClass(typeof(Level)).GetElementCount();" })["result"]);

        // Doc has no member Nope, so compilation fails with CS1061; the reply adds a usage text
        // describing Doc as a Document.
        var bad = Run("send_code_to_revit", new { code = "return Doc.Nope;" });
        Assert.False((bool)bad["success"]!);
        Assert.Contains("CS1061", (string?)bad["error"]);
        Assert.Contains("Nope", (string?)bad["error"]);
        Assert.Contains("Doc (Document", (string?)bad["usage"]);
        // Code that is only whitespace is refused before compiling.
        Assert.Equal("No code provided.", (string?)Run("send_code_to_revit", new { code = " " })["error"]);
    }
}
