/*
 * Exercises the view operations on a small model built through the operations themselves by Build.
 * Each change is read back through read operations such as get_current_view_elements, get_views,
 * audit_views and get_selected_elements, or directly from the document's elements and the active
 * view's override, hidden and filter collections. Each test starts from a new RevitModel, which
 * resets Host, so tests share no model state. Operations called without commit = true are expected
 * to answer with mode "preview" and change nothing. ViewRuleTests imports these static helpers
 * with using static.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.RevitPlugin.Operations;

namespace ZALLARIA.Tests.Revit;

/// <summary>
/// The view, sheet, annotation, graphics and export operations through OperationRouter on a stand-in
/// document built by the add-in's own operations, each change read back with a read operation.
/// </summary>
public class ViewOperationTests
{
    /// <summary>
    /// Short alias so test bodies here and in ViewRuleTests call Run directly; each property of the
    /// anonymous object p becomes a parameter key of the operation.
    /// </summary>
    internal static JObject Run(string action, object p = null) => RevitModel.Run(action, p);
    /// <summary>
    /// Keeps the order of the "created" array, which is what lets Build return Level 1's walls
    /// before Level 2's.
    /// </summary>
    internal static List<string> Ids(JToken created) => created.Select(c => (string)c["id"]).ToList();
    /// <summary>
    /// One wall segment in millimetres, the unit the operations' x/y parameters take here; for
    /// example, Seg(0, 0, 6000, 0) is the 6 m wall along y = 0.
    /// </summary>
    static object Seg(int x0, int y0, int x1, int y1) => new { start_x = x0, start_y = y0, end_x = x1, end_y = y1 };

    /// <summary>
    /// A 6 x 4 m room of 3 m walls on Level 1, a 3 m long, 2 m high wall on Level 2, grids A and B,
    /// the room and a desk on Level 1. Returns the wall ids (Level 1's four, then Level 2's).
    /// </summary>
    internal static List<string> Build()
    {
        // The four segments join end to end and close a 6000 x 4000 rectangle, so create_rooms,
        // run later on Level 1, has an enclosed area; no height_mm is given, so these walls take
        // the operation's default height.
        var walls = Ids(Run("create_walls", new { level = "Level 1", commit = true, segments = new[] { Seg(0, 0, 6000, 0), Seg(6000, 0, 6000, 4000), Seg(6000, 4000, 0, 4000), Seg(0, 4000, 0, 0) } })["created"]);
        // Level 2's single wall uses the flat start/end parameters instead of segments and
        // height_mm 2000, making it the only wall a section box around Level 2 keeps.
        walls.AddRange(Ids(Run("create_walls", new { level = "Level 2", height_mm = 2000, commit = true, start_x = 0, start_y = 0, end_x = 3000, end_y = 0 })["created"]));
        // Grids A and B run parallel at x = 0 and x = 6000, spanning past the room in y; these are
        // the two grids dimension_datums finds.
        Run("create_grids", new { commit = true, grids = new[] { new { name = "A", start_x = 0, start_y = -2000, end_x = 0, end_y = 6000 }, new { name = "B", start_x = 6000, start_y = -2000, end_x = 6000, end_y = 6000 } } });
        // No walls are named; the single room later read back through get_rooms is the one inside
        // Level 1's rectangle.
        Run("create_rooms", new { level = "Level 1", commit = true });
        // The desk at (2000, 2000) is inside the room and is the only Furniture element, which
        // tests find with Shown("Furniture").Single().
        Run("place_family", new { family_name = "Desk", level = "Level 1", commit = true, x = 2000, y = 2000 });
        return walls;
    }

    /// <summary>Ids get_current_view_elements lists in the active view, of one category or all.</summary>
    internal static List<string> Shown(string category = null)
        => Run("get_current_view_elements")["elements"].Where(e => category == null || (string)e["category"] == category).Select(e => (string)e["id"]).ToList();

    /// <summary>Makes a view active, as the user opening it in the host would.</summary>
    internal static View Activate(Document doc, string name)
    {
        // First throws when no view has this exact, case-sensitive name, unlike the operations'
        // own resolution, so a misspelt name fails the test here.
        var v = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().First(x => x.Name == name);
        // Setting ActiveView through a new UIDocument is what points operations that act on the
        // active view, such as get_current_view_elements, at this view.
        new UIDocument(doc).ActiveView = v;
        return v;
    }

    /// <summary>
    /// Single throws unless exactly one view in audit_views has this name, so audited names must be
    /// unique.
    /// </summary>
    static JToken Audit(string view) => Run("audit_views")["views"].Single(v => (string)v["name"] == view);

    [Fact]
    public void Every_operation_previews_without_changing_the_model()
    {
        var m = new RevitModel();
        Build();
        // This sheet is committed first so that place_views_on_sheet has a sheet S-1 to preview
        // against.
        Run("create_sheets", new { number = "S-1", name = "Plans", commit = true });
        // A unique folder path that must still not exist at the end, showing that no export wrote
        // to disk while previewing.
        var folder = Path.Combine(Path.GetTempPath(), "r8-preview-" + Guid.NewGuid().ToString("N"));
        // Concatenates the full JSON of each read operation; comparing before and after covers
        // views, sheets, schedules, selection and what the active view shows.
        string State() => string.Join("\n", new[] { "get_views", "get_sheets", "list_schedules", "get_current_view_elements", "get_current_view_info", "audit_views", "get_selected_elements" }
            .Select(a => Run(a).ToString()));
        var before = State();
        // The raw element count catches additions or deletions the read operations do not list,
        // such as filter elements.
        var count = m.Doc.Items.Count;

        // No entry passes commit, so each must preview; destructive ones (delete, permanent
        // isolate, hide) are included to check that preview does not apply them.
        var previews = new (string, object)[]
        {
            ("operate_element", new { operation = "isolate", category = "Walls" }), ("operate_element", new { operation = "color", category = "Walls" }),
            ("operate_element", new { operation = "delete", category = "Furniture" }),
            ("color_elements", new { category = "Walls" }), ("override_graphics", new { category = "Walls", action = "hide" }),
            ("isolate_elements", new { category = "Walls", permanent = true }), ("isolate_elements", new { mode = "reset" }),
            ("tag_elements", new { category = "Walls" }), ("tag_all_walls", new { }), ("tag_all_rooms", new { }),
            ("dimension_datums", new { }), ("dimension_datums", new { target = "levels" }), ("create_text_note", new { text = "Note" }),
            ("create_view", new { view_type = "plan", level = "Level 2" }), ("create_view", new { view_type = "section" }),
            ("duplicate_views", new { views = new[] { "Level 1" } }), ("apply_view_template", new { template = "Architectural Plan", views = new[] { "Level 1" } }),
            ("set_view_properties", new { views = new[] { "Level 1" }, scale = 20 }), ("set_section_box", new { view = "{3D}" }),
            ("create_view_filter", new { name = "F", category = "Walls", parameter = "Comments", value = "" }),
            ("create_sheets", new { number = "S-2", name = "More" }), ("place_views_on_sheet", new { sheet = "S-1", views = new[] { "Level 1" } }),
            ("create_plan_set", new { }), ("create_schedule", new { category = "Walls" }),
            ("export", new { format = "pdf", output_folder = folder }), ("export", new { format = "image", output_folder = folder }),
            ("export", new { format = "ifc", output_folder = folder }),
        };
        // The action name in the message identifies the entry that failed, since the loop stops at
        // the first failing assertion.
        foreach (var (action, p) in previews)
            Assert.True((string)Run(action, p)["mode"] == "preview", action + " did not preview");

        Assert.Equal(before, State());
        Assert.Equal(count, m.Doc.Items.Count);
        // Every view's overrides, hidden, temporarily hidden, temporarily isolated and filter
        // collections must all be empty.
        Assert.All(m.Doc.Items.OfType<View>(), v => Assert.Empty(v.Overrides.Keys.Concat(v.Hidden).Concat(v.TempHidden).Concat(v.TempIsolated).Concat(v.Filters)));
        // {3D} is activated only to read its section-box flag, which set_section_box must have
        // left off.
        Assert.False(((View3D)Activate(m.Doc, "{3D}")).IsSectionBoxActive);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Graphics_overrides_colour_halftone_hide_and_reset_elements_in_the_active_view()
    {
        var m = new RevitModel();
        var walls = Build();
        var view = m.Doc.ActiveView;
        // Reads the override the active view stores for an element, parsing the operations' string
        // id into an ElementId.
        OverrideGraphicSettings Ogs(string id) => view.Overrides[new ElementId(long.Parse(id))];

        // level narrows "Walls" to Level 1's four walls out of the model's five, so matched and
        // affected are both 4.
        var color = Run("color_elements", new { category = "Walls", level = "Level 1", r = 0, g = 128, b = 255, commit = true });
        Assert.Equal((4, 4, "rgb(0,128,255)", "Level 1"), ((int)color["matched"], (int)color["affected"], (string)color["color"], (string)color["view"]));
        // The tuple takes red and green from the surface foreground and blue from the projection
        // line, so one assertion checks that both carry the colour.
        Assert.All(walls.Take(4), id => Assert.Equal((0, 128, 255), (Ogs(id).SurfFg.Red, Ogs(id).SurfFg.Green, Ogs(id).ProjLine.Blue)));
        // The surface pattern must be the solid fill that OperationHelpers.FindSolidFill returns
        // for this document.
        Assert.Equal(OperationHelpers.FindSolidFill(m.Doc).Id, Ogs(walls[0]).SurfFgPattern);

        var desk = Shown("Furniture").Single();
        // Targets the desk by explicit element_ids instead of by category.
        var half = Run("override_graphics", new { element_ids = new[] { desk }, action = "halftone", commit = true });
        Assert.Equal(1, (int)half["affected"]);
        Assert.True(Ogs(desk).Half);

        // With no level, "Walls" matches all five walls, including Level 2's wall, which this view
        // does not show.
        var hide = Run("override_graphics", new { category = "Walls", action = "hide", commit = true });
        Assert.Equal((5, 5), ((int)hide["matched"], (int)hide["affected"]));
        Assert.Empty(Shown("Walls"));

        // After reset, the four Level 1 walls show again in their original order, and the colour
        // set earlier is gone, leaving a null SurfFg.
        Run("override_graphics", new { category = "Walls", action = "reset", commit = true });
        Assert.Equal(walls.Take(4), Shown("Walls"));
        Assert.Null(Ogs(walls[0]).SurfFg);
    }

    [Fact]
    public void Operate_element_hands_each_operation_to_its_operation()
    {
        var m = new RevitModel();
        var walls = Build();
        var desk = Shown("Furniture").Single();

        // select runs without commit and changes the selection only; Doc.Shown stays empty because
        // selecting alone shows nothing.
        var select = Run("operate_element", new { operation = "select", category = "Walls", level = "Level 1" });
        Assert.Equal("select", (string)select["action"]);
        Assert.Equal(walls.Take(4), Run("get_selected_elements")["selected_elements"].Select(e => (string)e["id"]));
        Assert.Empty(m.Doc.Shown);

        // The operation name is matched regardless of case, so ISOLATE behaves as isolate and
        // leaves the desk as the only element shown.
        Run("operate_element", new { operation = "ISOLATE", element_ids = new[] { desk }, commit = true });
        Assert.Equal(new[] { desk }, Shown());
        // reset without ids undoes the temporary isolate, so the desk is shown again among the
        // other elements.
        Run("operate_element", new { operation = "reset", commit = true });
        Assert.Contains(desk, Shown());

        // Only g is given, so only the green channel is checked.
        Run("operate_element", new { operation = "color", element_ids = new[] { desk }, g = 200, commit = true });
        Assert.Equal(200, m.Doc.ActiveView.Overrides[new ElementId(long.Parse(desk))].SurfFg.Green);

        var delete = Run("operate_element", new { operation = "delete", element_ids = new[] { desk }, commit = true });
        Assert.Equal(1, (int)delete["affected"]);
        Assert.Empty(Shown("Furniture"));

        // An unknown operation answers with an error and the supported operations in this order
        // instead of throwing.
        var unknown = Run("operate_element", new { operation = "explode" });
        Assert.Equal("Unknown operation 'explode'.", (string)unknown["error"]);
        Assert.Equal(new[] { "select", "isolate", "hide", "reset", "color", "delete" }, unknown["supported"].Select(s => (string)s));
    }

    [Fact]
    public void Show_elements_selects_and_shows_what_matches()
    {
        var m = new RevitModel();
        Build();
        var room = Run("get_rooms")["rooms"].Single();

        // With no action, show_elements both selects the match and records it in Doc.Shown, as the
        // note says.
        var both = Run("show_elements", new { category = "Rooms" });
        Assert.Equal((1, "Selected and zoomed to 1 element(s) in Revit."), ((int)both["matched"], (string)both["note"]));
        Assert.Equal((string)room["id"], (string)Run("get_selected_elements")["selected_elements"].Single()["id"]);
        Assert.Equal((string)room["id"], m.Doc.Shown.Single().ToString());

        // action "show" replaces Doc.Shown with the five walls but leaves the room as the only
        // selected element.
        var show = Run("show_elements", new { category = "Walls", action = "show" });
        Assert.Equal(5, (int)show["matched"]);
        Assert.Equal(5, m.Doc.Shown.Count);
        Assert.Equal(1, (int)Run("get_selected_elements")["count"]);

        // No match leaves Doc.Shown as the previous call set it, still five walls.
        var none = Run("show_elements", new { category = "Doors" });
        Assert.Equal(0, (int)none["matched"]);
        Assert.Equal(5, m.Doc.Shown.Count);
    }

    [Fact]
    public void Tags_dimensions_and_text_notes_are_placed_in_the_active_view()
    {
        var m = new RevitModel();
        Build();

        // Only the four walls visible in the active Level 1 view are tagged; Level 2's wall is
        // not.
        var walls = Run("tag_all_walls", new { commit = true });
        Assert.Equal((4, 4, "Level 1"), ((int)walls["matched"], (int)walls["affected"], (string)walls["view"]));
        Assert.Equal(4, Shown("Wall Tags").Count);
        // With every visible wall tagged, none are reported as untagged.
        Assert.Equal(0, (int)Run("find_untagged_elements", new { category = "Walls" })["untagged_count"]);
        // tag_elements skips already-tagged elements by default, so it matches nothing until
        // only_untagged is false.
        Assert.Equal(0, (int)Run("tag_elements", new { category = "Walls" })["matched"]);
        Assert.Equal(4, (int)Run("tag_elements", new { category = "Walls", only_untagged = false })["matched"]);

        var rooms = Run("tag_all_rooms", new { commit = true });
        Assert.Equal(1, (int)rooms["affected"]);
        Assert.Single(Shown("Room Tags"));
        Assert.Equal(0, (int)Run("find_untagged_elements", new { category = "Rooms" })["untagged_count"]);

        // add_leader is accepted for the desk, and its tag is listed under the Multi Category Tags
        // category.
        var desk = Run("tag_elements", new { category = "Furniture", add_leader = true, commit = true });
        Assert.Equal(1, (int)desk["affected"]);
        Assert.Single(Shown("Multi Category Tags"));
        Assert.Equal("Could not resolve category 'Gizmos'.", (string)Run("tag_elements", new { category = "Gizmos" })["error"]);

        // With no target, the grids are dimensioned; the first grid name returned is B, not A.
        var grids = Run("dimension_datums", new { commit = true });
        Assert.Equal((2, "B"), ((int)grids["count"], (string)grids["grids"][0]));
        Assert.Equal((string)grids["dimension_id"], Shown("Dimensions").Single());

        // x and y are millimetres, while the note's location is in feet, so multiplying by 304.8
        // mm per foot recovers them; 1000 mm is about 3.2808 ft.
        var note = Run("create_text_note", new { text = "Check the fire exits", x = 1000, y = 2000, commit = true });
        Assert.Equal((string)note["element_id"], Shown("Text Notes").Single());
        var placed = (TextNote)m.Doc.GetElement(new ElementId(long.Parse((string)note["element_id"])));
        Assert.Equal((1000, 2000), ((int)Math.Round(((LocationPoint)placed.Location).Point.X * 304.8), (int)Math.Round(((LocationPoint)placed.Location).Point.Y * 304.8)));
        // An empty text is refused with an error instead of creating an empty note.
        Assert.Equal("text is required.", (string)Run("create_text_note", new { text = "" })["error"]);

        // The level dimension is made in a new section view that is activated first, so the only
        // dimension it shows is this one.
        Run("create_view", new { view_type = "section", name = "Cut", commit = true });
        Activate(m.Doc, "Cut");
        var levels = Run("dimension_datums", new { target = "levels", commit = true });
        Assert.Equal(new[] { "Level 1", "Level 2" }, levels["levels"].Select(l => (string)l));
        Assert.Equal((string)levels["dimension_id"], Shown("Dimensions").Single());
    }

    [Fact]
    public void Views_are_created_and_duplicated_and_show_in_get_views()
    {
        var m = new RevitModel();
        Build();
        // A committed note in Level 1 lets the duplicates show whether detailing was copied.
        Run("create_text_note", new { text = "Keep", commit = true });

        // view_type takes ViewType names, short forms such as rcp and 3D, and any case; the level
        // name is matched ignoring case as well.
        var made = new[]
        {
            Run("create_view", new { view_type = "FloorPlan", level = "Level 2", name = "L2 Work", commit = true }),
            Run("create_view", new { view_type = "rcp", level = "level 1", commit = true }),
            Run("create_view", new { view_type = "3D", name = "Iso", commit = true }),
            Run("create_view", new { view_type = "section", direction = "ew", commit = true }),
            Run("create_view", new { view_type = "drafting", name = "Details", commit = true }),
        };
        var views = Run("get_views")["views"];
        string TypeOf(JObject r) => (string)views.Single(v => (string)v["id"] == (string)r["element_id"])["view_type"];
        // Unnamed views get a free name: the level name plus a number when it is taken (Level 1
        // 2), or a counted default such as Section 1.
        Assert.Equal(new[] { "L2 Work", "Level 1 2", "Iso", "Section 1", "Details" }, made.Select(r => (string)r["name"]));
        Assert.Equal(new[] { "FloorPlan", "CeilingPlan", "ThreeD", "Section", "DraftingView" }, made.Select(TypeOf));
        // This error comes back under the key "Error" with a capital E, so it is read that way
        // here.
        Assert.Equal("A 'level' is required to create a plan view.", (string)Run("create_view", new { view_type = "plan" })["Error"]);

        // with_detailing copies the text note; the default option in the next call copies the view
        // without it.
        var detailed = Run("duplicate_views", new { views = new[] { "Level 1" }, option = "with_detailing", commit = true });
        var plain = Run("duplicate_views", new { views = new[] { "Level 1", "{3D}" }, commit = true });
        var dependent = Run("duplicate_views", new { views = new[] { "Iso" }, option = "as_dependent", commit = true });
        // Copy numbers count per source view across separate calls, so Level 1's next copy is Copy
        // 2.
        Assert.Equal("Level 1 Copy 1", (string)detailed["created"].Single()["Name"]);
        Assert.Equal(new[] { "Level 1 Copy 2", "{3D} Copy 1" }, plain["created"].Select(c => (string)c["Name"]));
        // Iso matches but cannot be duplicated as a dependent, so it is skipped with a reason and
        // nothing is created.
        Assert.Equal((1, 0, "cannot be duplicated with this option"), ((int)dependent["matched"], (int)dependent["affected"], (string)dependent["skipped"].Single()["Reason"]));
        // The project starts with Level 1, Level 2 and {3D}; adding the five created views and
        // three duplicates gives 3 + 5 + 3 = 11.
        Assert.Equal(11, (int)Run("get_views")["count"]);

        // In the detailed copy, the note and the four Level 1 walls are shown; in the plain copy,
        // there is no note.
        Activate(m.Doc, "Level 1 Copy 1");
        Assert.Single(Shown("Text Notes"));
        Assert.Equal(4, Shown("Walls").Count);
        Activate(m.Doc, "Level 1 Copy 2");
        Assert.Empty(Shown("Text Notes"));
    }

    [Fact]
    public void View_templates_and_properties_are_applied_to_the_resolved_views()
    {
        var m = new RevitModel();
        Build();
        Run("create_view", new { view_type = "3d", name = "Iso", commit = true });

        // The template is found by part of its name and "level 2" by case-insensitive name;
        // Nowhere resolves to nothing, so two views match.
        var applied = Run("apply_view_template", new { template = "architectural", views = new[] { "Level 1", "level 2", "Nowhere" }, commit = true });
        Assert.Equal(("Architectural Plan", 2, 2), ((string)applied["template"], (int)applied["matched"], (int)applied["affected"]));
        Assert.Equal("Architectural Plan", (string)Audit("Level 2")["view_template"]);
        // Iso was not listed, so audit_views reports that it has no template.
        Assert.False((bool)Audit("Iso")["has_template"]);
        // Re-applying the same template matches no view, since Level 1 already carries it.
        Assert.Equal(0, (int)Run("apply_view_template", new { template = "Architectural Plan", views = new[] { "Level 1" } })["matched"]);
        // An unknown template answers with the available template names under the key Available.
        Assert.Equal(new[] { "Architectural Plan" }, Run("apply_view_template", new { template = "Structural" })["Available"].Select(a => (string)a));

        // view_type FloorPlan selects both floor plans; Level 1 is active, so
        // get_current_view_info shows the new scale and detail level.
        var props = Run("set_view_properties", new { view_type = "FloorPlan", scale = 50, detail_level = "Fine", commit = true });
        Assert.Equal((2, 2), ((int)props["matched"], (int)props["affected"]));
        var info = Run("get_current_view_info");
        Assert.Equal(("Level 1", 50, "Fine"), ((string)info["name"], (int)info["scale"], (string)info["detail_level"]));
        // Per view in listing order: the two plans now at 50, {3D} and Iso still at 100.
        Assert.Equal(new[] { 50, 50, 100, 100 }, Run("get_views")["views"].Select(v => (int)v["scale"]));
        // An unrecognised detail level changes nothing, so affected is 0.
        Assert.Equal(0, (int)Run("set_view_properties", new { views = new[] { "Iso" }, detail_level = "ultra", commit = true })["affected"]);
    }

    [Fact]
    public void A_section_box_crops_the_3d_view_around_a_level_and_clears()
    {
        var m = new RevitModel();
        var walls = Build();
        var iso = (View3D)Activate(m.Doc, "{3D}");
        // In {3D}, all five walls on both levels are visible before any box is set.
        Assert.Equal(5, Shown("Walls").Count);

        // Without view, the active 3D view takes the box; cropping around Level 2 leaves only
        // Level 2's wall, walls[4].
        var set = Run("set_section_box", new { level = "Level 2", commit = true });
        Assert.Equal(("{3D}", "on"), ((string)set["view"], (string)set["section_box"]));
        Assert.Equal(new[] { walls[4] }, Shown("Walls"));
        Assert.True(iso.IsSectionBoxActive);

        // Clearing by view name turns the box off and brings back all five walls.
        Assert.Equal("off", (string)Run("set_section_box", new { view = "{3D}", action = "clear", commit = true })["section_box"]);
        Assert.Equal(5, Shown("Walls").Count);
        // A named view that is not 3D is refused, as is a level name that does not exist.
        Assert.Equal("A 3D view is required (make a 3D view active, or pass 'view').", (string)Run("set_section_box", new { view = "Level 1" })["error"]);
        Assert.Equal("Level 'Roof' not found.", (string)Run("set_section_box", new { level = "Roof" })["error"]);
    }

    [Fact]
    public void A_view_filter_is_created_and_applied_to_the_active_view()
    {
        var m = new RevitModel();
        var walls = Build();

        // The rule is Unconnected Height over 2.5 m; the colour action leaves matching walls
        // shown, and r is not given yet reads back 255.
        var color = Run("create_view_filter", new { name = "Tall walls", category = "Walls", parameter = "Unconnected Height", op = "greater", value = "2.5", unit = "m", g = 255, commit = true });
        Assert.Equal(("Tall walls", "Level 1"), ((string)color["filter"], (string)color["applied_to"]));
        var view = m.Doc.ActiveView;
        var filter = (ParameterFilterElement)m.Doc.GetElement(new ElementId(long.Parse((string)color["filter_id"])));
        Assert.Equal(new[] { filter.Id }, view.Filters);
        Assert.Equal((255, 255), (view.FilterOgs[filter.Id].SurfFg.Red, view.FilterOgs[filter.Id].SurfFg.Green));
        Assert.Equal(4, Shown("Walls").Count);

        // 2500 with no unit is millimetres, so this is the same 2.5 m rule; hiding removes the
        // walls while the desk, also in the filter's categories, stays.
        var hide = Run("create_view_filter", new { name = "Hide tall", categories = new[] { "Walls", "Furniture" }, parameter = "Unconnected Height", op = "greater", value = "2500", action = "hide", commit = true });
        Assert.Equal("committed", (string)hide["mode"]);
        Assert.Empty(Shown("Walls"));
        Assert.Single(Shown("Furniture"));

        // apply_to_active_view false creates the filter without adding it, so three filter
        // elements exist but only two are on the view.
        var off = Run("create_view_filter", new { name = "Listed only", category = "Walls", parameter = "Mark", apply_to_active_view = false, commit = true });
        Assert.Null((string)off["applied_to"]);
        Assert.Equal(2, view.Filters.Count);
        Assert.Equal(3, new FilteredElementCollector(m.Doc).OfClass(typeof(ParameterFilterElement)).GetElementCount());
    }

    [Fact]
    public void Sheets_take_views_and_a_plan_set_makes_a_placed_plan_per_level()
    {
        var m = new RevitModel();
        Build();
        // The schedule is made first so it can be placed on a sheet next to the plan views.
        Run("create_schedule", new { category = "Walls", name = "Wall List", commit = true });

        // titleblock a1 is matched by part of its name, and an empty sheet name becomes Unnamed.
        var sheets = Run("create_sheets", new { titleblock = "a1", sheets = new[] { new { number = "S-101", name = "Plans" }, new { number = "S-102", name = "" } }, commit = true });
        Assert.Equal(new[] { "S-101", "S-102" }, sheets["created"].Select(s => (string)s["sheet_number"]));
        Assert.Equal(new[] { "Plans", "Unnamed" }, sheets["created"].Select(s => (string)s["sheet_name"]));

        // Nowhere drops out; the schedule is placed as a schedule, and the two plans as viewports.
        var place = Run("place_views_on_sheet", new { sheet = "S-101", views = new[] { "Level 1", "Level 2", "Wall List", "Nowhere" }, commit = true });
        Assert.Equal((3, 3), ((int)place["matched"], (int)place["affected"]));
        Assert.Equal(new[] { "viewport", "viewport", "schedule" }, place["placed"].Select(p => (string)p["kind"]));
        Assert.True((bool)Audit("Level 2")["on_sheet"]);
        // The sheet is found by its name, Unnamed; Level 1 is skipped because it is already on
        // S-101.
        var again = Run("place_views_on_sheet", new { sheet = "Unnamed", views = new[] { "Level 1" }, commit = true });
        Assert.Equal("already placed on sheet S-101 (a drawing view can only be on one sheet)", (string)again["skipped"].Single()["reason"]);
        Assert.Equal("Sheet 'S-999' not found (by number or id).", (string)Run("place_views_on_sheet", new { sheet = "S-999", views = new[] { "Level 1" } })["error"]);

        // For Level 2 alone, the sheet number joins prefix and start (P201); a new plan is made at
        // scale 50 with the template and placed on that sheet.
        var set = Run("create_plan_set", new { levels = new[] { "Level 2" }, sheet_prefix = "P", sheet_start = 201, scale = 50, apply_template = "Architectural Plan", commit = true });
        var made = set["created"].Single();
        Assert.Equal(("Level 2", "P201"), ((string)made["level"], (string)made["sheet_number"]));
        Assert.NotNull((string)made["viewport_id"]);
        var planView = Run("get_views")["views"].Single(v => (string)v["id"] == (string)made["view_id"]);
        // The new plan's name, Level 2 2, follows the numbering used when Level 2 is already
        // taken.
        Assert.Equal(("Level 2 2", 50), ((string)planView["name"], (int)planView["scale"]));
        Assert.Equal(("Architectural Plan", true), ((string)Audit("Level 2 2")["view_template"], (bool)Audit("Level 2 2")["on_sheet"]));
        Assert.Equal("View template 'Presentation' not found.", (string)Run("create_plan_set", new { apply_template = "Presentation", commit = true })["error"]);

        var listed = Run("get_sheets")["sheets"];
        // Sheets come back in number order; S-101's count of 2 counts its two viewports but not
        // the schedule.
        Assert.Equal(new[] { "P201:Level 2 - Plan:1", "S-101:Plans:2", "S-102:Unnamed:0" }, listed.Select(s => $"{s["sheet_number"]}:{s["name"]}:{s["placed_view_count"]}"));
    }

    [Fact]
    public void A_schedule_is_built_from_its_fields_over_the_category()
    {
        var m = new RevitModel();
        Build();

        // Nope is not a wall field and ends up in fields_unmatched; the Length > 3500 filter keeps
        // the 4000 and 6000 mm walls and drops Level 2's 3000 mm wall.
        var made = Run("create_schedule", new
        {
            category = "Walls", name = "Wall List", fields = new[] { "Length", "Type", "Nope" }, sort_by = "Length",
            filter = new[] { new { field = "Length", op = "greater", value = "3500" } }, commit = true,
        });
        Assert.Equal(("Wall List", null), ((string)made["name"], (string)made["filter_note"]));
        Assert.Equal(new[] { "Length", "Type" }, made["fields"].Select(f => (string)f));
        Assert.Equal(new[] { "Nope" }, made["fields_unmatched"].Select(f => (string)f));

        var listed = Run("list_schedules")["schedules"].Single();
        Assert.Equal(("Wall List", (string)made["element_id"]), ((string)listed["name"], (string)listed["id"]));
        Assert.Equal(new[] { "Length", "Type" }, listed["fields"].Select(f => (string)f));

        // schedule_name is matched by part and ignoring case; rows are sorted by Length, and each
        // cell is text with its unit.
        var table = Run("read_schedule", new { schedule_name = "wall" });
        Assert.Equal(new[] { "Length", "Type" }, table["headers"].Select(h => (string)h));
        Assert.Equal(new[] { "4000 mm|Generic - 200mm", "4000 mm|Generic - 200mm", "6000 mm|Generic - 200mm", "6000 mm|Generic - 200mm" },
            table["rows"].Select(r => string.Join("|", r.Select(c => (string)c))));

        // A filter on a field the schedule lacks is skipped with a note while the schedule is
        // still created; its single row is the room.
        var filterOff = Run("create_schedule", new { category = "Rooms", fields = new[] { "Name" }, filter = new[] { new { field = "Area", value = "1" } }, commit = true });
        Assert.Equal("filter skipped: 'Area' must be one of the schedule's fields", (string)filterOff["filter_note"]);
        Assert.Equal(new[] { "Room" }, Run("read_schedule", new { schedule_id = (string)filterOff["element_id"] })["rows"].Select(r => (string)r[0]));
        Assert.Equal(2, (int)Run("list_schedules")["count"]);
    }
}
