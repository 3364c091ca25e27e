/*
 * Checks the resolution and naming rules that the view operations share, each case on a new
 * RevitModel. ResolveView and ResolveLevel are called directly. Target-view choice, filter rules,
 * export file names and isolate modes are observed through Run and Shown, which are imported from
 * ViewOperationTests. Each theory row gives an input and the expected outcome as one string, name
 * or count, so a new rule becomes a new row.
 */
using Autodesk.Revit.DB;
using Xunit;
using ZALLARIA.RevitPlugin.Operations;
using static ZALLARIA.Tests.Revit.ViewOperationTests;

namespace ZALLARIA.Tests.Revit;

/// <summary>The rules the view operations rest on: view and level resolution, filter rules, export names, isolate's modes.</summary>
public class ViewRuleTests
{
    [Theory]
    [InlineData("level 2", false, "Level 2")]          // exact names ignore case
    [InlineData("3d", false, "{3D}")]                  // else the first name containing the text
    [InlineData("Architectural Plan", false, null)]    // templates only when allowed
    [InlineData("architectural", true, "Architectural Plan")]
    [InlineData("#Level 2", false, "Level 2")]         // numeric text is an id first, even where a view bears it as its name
    [InlineData("42", false, "42")]                    // and a name when no view has that id
    [InlineData("Roof", false, null)]
    [InlineData("", false, null)]
    public void Views_resolve_by_id_then_exact_name_then_part_of_a_name(string key, bool templates, string expected)
    {
        var m = new RevitModel();
        // Level 2's id, read from get_views, becomes the name of a drafting view, so a numeric key
        // must be tried as an id before it is tried as a name.
        var level2Id = (string)Run("get_views")["views"].Single(v => (string)v["name"] == "Level 2")["id"];
        Run("create_view", new { view_type = "drafting", name = level2Id, commit = true });
        // A view named 42 checks that a number matching no id falls back to a name match.
        Run("create_view", new { view_type = "drafting", name = "42", commit = true });
        // A key starting with "#" is swapped for Level 2's id, which is only known at run time.
        if (key.StartsWith("#")) key = level2Id;

        // templates decides whether view templates may resolve; a failed lookup returns null,
        // which gives a null name.
        Assert.Equal(expected, OperationHelpers.ResolveView(m.Doc, key, templates)?.Name);
    }

    [Theory]
    [InlineData("LEVEL 2", "Level 2")]
    [InlineData("Level", null)]                        // levels take whole names only
    [InlineData(null, null)]
    public void Levels_resolve_by_whole_name_ignoring_case(string name, string expected)
    {
        var m = new RevitModel();
        // Only whole names resolve, ignoring case; a partial or null name gives null.
        Assert.Equal(expected, OperationHelpers.ResolveLevel(m.Doc, name)?.Name);
    }

    [Theory]
    [InlineData(null, "FloorPlan", "Level 1,Level 2")]
    [InlineData(null, "threed", "{3D}")]               // view_type is the ViewType name, any case
    [InlineData(null, "plan", "")]                     // not create_view's aliases: nothing to change
    [InlineData("{3D},Nowhere", "FloorPlan", "{3D}")]   // listed views win over view_type; unknown ones drop out
    [InlineData(null, null, "Level 1,Level 2,{3D}")]   // templates never
    public void Target_views_come_from_the_list_else_the_view_type(string views, string viewType, string expected)
    {
        var m = new RevitModel();
        // Without commit this is a preview whose sample lists the views that would change; a null
        // list leaves the choice to view_type.
        var r = Run("set_view_properties", new { views = views?.Split(','), view_type = viewType, scale = 20 });

        // An Error answer, as for the plan alias, is counted as an empty list of views.
        Assert.Equal(expected, r["Error"] != null ? "" : string.Join(",", r["sample"].Select(v => (string)v)));
    }

    /// <summary>Three walls on Level 1: 2 m high "fire 60", 3 m high structural, 4 m high "fire 90".</summary>
    [Theory]
    [InlineData("Unconnected Height", "greater", "2500", "mm", "1,2")]
    [InlineData("Unconnected Height", "less", "3.5", "m", "0,1")]
    [InlineData("Unconnected Height", "equals", "3000", null, "1")]       // numbers without a unit are millimetres
    [InlineData("Unconnected Height", "not_equals", "300", "cm", "0,2")]
    [InlineData("Comments", "contains", "FIRE", null, "0,2")]
    [InlineData("Comments", "equals", "fire 60", null, "0")]
    [InlineData("Comments", "not_equals", "", null, "0,2")]
    [InlineData("Structural", "equals", "1", null, "1")]
    [InlineData("Structural", "less", "1", null, "0,2")]
    [InlineData("Comments", "greater", "a", null, "Operator 'greater' is not supported for this parameter's type.")]
    [InlineData("Unconnected Height", "contains", "3", null, "Operator 'contains' is not supported for this parameter's type.")]
    [InlineData("Unconnected Height", "greater", "tall", null, "Operator 'greater' is not supported for this parameter's type.")]
    [InlineData("Fire Rating", "equals", "x", null, "Parameter 'Fire Rating' not found on Walls.")]
    public void View_filter_rules_follow_the_parameter_type_and_unit(string parameter, string op, string value, string unit, string expected)
    {
        var m = new RevitModel();
        // Three 5 m walls, 2 m apart, with heights of 2000, 3000 and 4000 mm; only the middle one
        // is structural, and the rows name the walls by index 0, 1 and 2.
        var walls = new[] { 2000, 3000, 4000 }.Select((h, i) => Ids(Run("create_walls", new
        {
            level = "Level 1", height_mm = h, structural = i == 1, commit = true, start_x = 0, start_y = i * 2000, end_x = 5000, end_y = i * 2000,
        })["created"]).Single()).ToList();
        // Walls 0 and 2 get "fire 60" and "fire 90", and wall 1 keeps an empty comment, so
        // not_equals "" hides walls 0 and 2.
        Run("update_parameters", new { updates = new[] { new { element_id = walls[0], parameter_name = "Comments", value = "fire 60" }, new { element_id = walls[2], parameter_name = "Comments", value = "fire 90" } } });

        // With action hide, matching walls drop out of the active view, so the hidden walls are
        // the walls the rule matched.
        var r = Run("create_view_filter", new { name = "F", category = "Walls", parameter, op, value, unit, action = "hide", commit = true });

        // Rows that expect a refusal compare the error text and stop there.
        if (r["error"] != null) { Assert.Equal(expected, (string)r["error"]); return; }
        var shown = Shown("Walls");
        // Indexes of the hidden walls, joined; for example, greater than 2500 mm hides the 3000
        // and 4000 mm walls (1,2), and 300 cm equals 3000 mm, so not_equals hides 0 and 2.
        Assert.Equal(expected, string.Join(",", walls.Select((w, i) => (w, i)).Where(x => !shown.Contains(x.w)).Select(x => x.i)));
    }

    [Theory]
    [InlineData("pdf", null, null, true, "Project1.pdf")]                                     // all sheets, combined under the title
    [InlineData("pdf", "set", "Plans", true, "set.pdf")]
    [InlineData("pdf", "set", null, false, "Project1-Plans.pdf,Project1-Sections.pdf")]        // separate files take the host's names
    [InlineData("dwg", "cad", "Level 1,Level 2", true, "cad-Level 1.dwg,cad-Level 2.dwg")]
    [InlineData("image", "shot", "Level 1", true, "shot.png")]                               // the active view alone
    [InlineData("image", "shot", "Level 2", true, "shot - Level 2.png")]
    [InlineData("ifc", null, "Level 1", true, "Project1.ifc")]                               // the whole model; views are ignored
    [InlineData("nwc", "model", null, true, "model.nwc")]
    public void Exports_name_their_files_from_file_name_or_the_title(string format, string fileName, string views, bool combine, string expected)
    {
        var m = new RevitModel();
        // Two sheets give PDF and DWG exports something to print when no views are listed.
        Run("create_sheets", new { sheets = new[] { new { number = "S-1", name = "Plans" }, new { number = "S-2", name = "Sections" } }, commit = true });
        // The output folder is two levels below a new temp directory and does not exist yet, so
        // the export must create it; finally deletes the whole temp directory.
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "set");
        try
        {
            var r = Run("export", new { format, file_name = fileName, views = views?.Split(','), combine, output_folder = folder, commit = true });

            // An ordinal sort keeps the file list in a fixed order for the comparison.
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
            Assert.Equal(expected, string.Join(",", files));
            // The answer reports the folder that was written to, exactly as given.
            Assert.Equal(folder, (string)r["output_folder"]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true); }
    }

    [Fact]
    public void Export_defaults_to_the_documents_folder_and_a_safe_title_and_refuses_what_it_cannot_do()
    {
        // The slash in the title must not reach the file name, so North/Wing becomes
        // North_Wing.ifc.
        var m = new RevitModel("North/Wing");
        // Even a preview reports the default folder under the user's Documents, and ifc's
        // whole-model scope.
        var preview = Run("export", new { format = "ifc" });
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ZALLARIA Exports"), (string)preview["output_folder"]);
        Assert.Equal("whole model", (string)preview["scope"]);

        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.Equal("North_Wing.ifc", (string)Run("export", new { format = "ifc", output_folder = folder, commit = true })["detail"]);
            Assert.True(File.Exists(Path.Combine(folder, "North_Wing.ifc")));
            // The model has no sheets and no views are passed, so dwg is refused in preview; svg
            // is refused even with commit.
            Assert.Equal("No views/sheets resolved to export. Provide 'views' or ensure the model has sheets.", (string)Run("export", new { format = "dwg", output_folder = folder })["error"]);
            Assert.Equal("Unsupported format 'svg'. Supported: pdf, dwg, ifc, nwc, image.", (string)Run("export", new { format = "svg", output_folder = folder, commit = true })["error"]);
            // Only the IFC file exists, so neither refused call wrote anything.
            Assert.Single(Directory.GetFiles(folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("isolate", false, 4, false, 4, true)]
    [InlineData("hide", false, 0, true, 4, true)]
    [InlineData("isolate", true, 4, false, 4, false)]    // permanent: reset leaves it as it is
    [InlineData("hide", true, 0, true, 0, true)]
    [InlineData("spotlight", false, 4, false, 4, true)]  // any other mode isolates
    public void Isolate_modes_change_what_the_active_view_shows_until_reset(string mode, bool permanent, int walls, bool desk, int wallsAfterReset, bool deskAfterReset)
    {
        var m = new RevitModel();
        Build();

        // Every row targets Level 1's four walls; permanent decides whether the change outlasts a
        // reset.
        var r = Run("isolate_elements", new { category = "Walls", level = "Level 1", mode, permanent, commit = true });
        Assert.Equal(4, (int)r["affected"]);
        // isolate, like any mode it does not know, such as spotlight, keeps the walls and hides
        // the desk, while hide does the reverse.
        Assert.Equal((walls, desk), (Shown("Walls").Count, Shown("Furniture").Count == 1));

        // reset undoes temporary changes only: a permanent isolate still hides the desk, and a
        // permanent hide still hides the walls.
        Assert.True((bool)Run("isolate_elements", new { mode = "reset", commit = true })["reset"]);
        Assert.Equal((wallsAfterReset, deskAfterReset), (Shown("Walls").Count, Shown("Furniture").Count == 1));
        // No doors match, so hide answers with an error instead of hiding nothing.
        Assert.Equal("No elements selected to hide.", (string)Run("isolate_elements", new { category = "Doors", mode = "hide" })["error"]);
    }
}
