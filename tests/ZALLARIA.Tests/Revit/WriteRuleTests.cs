/*
 * Tests the write rules of the Revit server's actions: plans and skips, per-item errors, length
 * units and run_plan modes. Each scenario first constructs a RevitModel, then drives it through
 * the Run, Ids, Param and Query helpers brought in by the static using, and reads parameters back
 * as formatted strings. The modify_elements and run_plan tests compare what a preview reports with
 * what a commit writes. The last test bypasses Run and feeds RequestDispatcher while running the
 * callbacks on Host.Queue by hand.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.RevitPlugin.Server;
using ZALLARIA.Shared.Models;
using static ZALLARIA.Tests.Revit.WriteOperationTests;

namespace ZALLARIA.Tests.Revit;

/// <summary>The rules the write operations rest on: plans and skips, per-item errors, units, run_plan's modes.</summary>
public class WriteRuleTests
{
    /// <summary>Two desks, created at x = 3000 (Mark "D-1") then x = 1000 (no Mark), and a 6 m wall.</summary>
    static (string[] Desks, string Wall) Model()
    {
        // The instance is discarded; only its construction matters, since the later calls in this
        // scenario act on the model it sets up.
        _ = new RevitModel();
        // desks[0] is the desk at x = 3000 and desks[1] the one at x = 1000; the expected values
        // in the theories below depend on this order.
        var desks = Ids(Run("place_family", new { family_name = "Desk", level = "Level 1", commit = true, points = new[] { new { x = 3000, y = 0 }, new { x = 1000, y = 0 } } }));
        // Only desks[0] gets a Mark, so each Mark-based case meets one filled value and one empty
        // value.
        Run("update_parameters", new { updates = new[] { new { element_id = desks[0], parameter_name = "Mark", value = "D-1" } } });
        // The wall runs 6000 mm, which Param reports as 19.6850 (6000 / 304.8 feet).
        var wall = Ids(Run("create_walls", new { level = "Level 1", start_x = 0, start_y = 5000, end_x = 6000, end_y = 5000, commit = true }))[0];
        return (desks, wall);
    }

    /// <summary>
    /// The columns are the arguments, the expected affected count, the skip reasons joined by '|',
    /// the parameter to read back, and its values after commit in desks order. In the regex case,
    /// "D-1" splits into the groups D and 1, so "$2$1" gives "1D". In the renumber case, the desk
    /// at x = 1000 takes the start value 10 and the desk at x = 3000 takes 10 + 5, both padded to
    /// three digits.
    /// </summary>
    [Theory]
    [InlineData("""{"mutation":"set_parameter","parameter":"Comments","value":"x"}""", 2, "", "Comments", "x|x")]
    [InlineData("""{"mutation":"clear_parameter","parameter":"Mark"}""", 1, "already empty", "Mark", "|")]
    [InlineData("""{"mutation":"find_replace","parameter":"Mark","find":"D-","replace":"DESK-"}""", 1, "no match", "Mark", "DESK-1|")]
    [InlineData("""{"mutation":"find_replace","parameter":"Mark","find":"^(\\w)-(\\d)$","replace":"$2$1","use_regex":true}""", 1, "no match", "Mark", "1D|")]
    [InlineData("""{"mutation":"find_replace","parameter":"Workset","find":"2","replace":"1"}""", 0, "find/replace only applies to text parameters|find/replace only applies to text parameters", "Workset", "2|2")]
    [InlineData("""{"mutation":"copy_parameter","from_parameter":"Mark","parameter":"Comments"}""", 2, "", "Comments", "D-1|")]
    [InlineData("""{"mutation":"copy_parameter","from_parameter":"Nope","parameter":"Comments"}""", 0, "source parameter 'Nope' not found|source parameter 'Nope' not found", "Comments", "|")]
    [InlineData("""{"mutation":"renumber","parameter":"Mark","prefix":"D-","pad":3,"start":10,"step":5}""", 2, "", "Mark", "D-015|D-010")]
    [InlineData("""{"mutation":"set_parameter","parameter":"Nope","value":"1"}""", 0, "parameter 'Nope' not found|parameter 'Nope' not found", "Mark", "D-1|")]
    [InlineData("""{"mutation":"shuffle","parameter":"Mark"}""", 0, "unknown mutation 'shuffle'|unknown mutation 'shuffle'", "Mark", "D-1|")]
    public void Modify_elements_plans_each_element_previews_without_writing_and_commits_only_the_plans(string args, int affected, string skips, string read, string after)
    {
        var (desks, _) = Model();
        // The arguments become a mutable dictionary so that category, and later commit, can be
        // added to the same request.
        var p = JsonConvert.DeserializeObject<Dictionary<string, object>>(args)!;
        p["category"] = "furniture";
        // A missing value reads as null and is compared as an empty string, which matches the
        // preview check below.
        var before = desks.Select(d => Param(d, read) ?? "").ToArray();

        var preview = Run("modify_elements", p);
        // would_skip must equal the number of listed reasons; RemoveEmptyEntries makes an empty
        // skips string count as 0.
        Assert.Equal((affected, skips.Split('|', StringSplitOptions.RemoveEmptyEntries).Length), ((int)preview["affected"]!, (int)preview["would_skip"]!));
        // When "skipped" is absent, the joined text is empty, which matches the cases with no
        // skips.
        Assert.Equal(skips, string.Join("|", preview["skipped"]?.Select(s => (string?)s["reason"]) ?? Array.Empty<string>()));
        // The preview must leave every desk's value untouched.
        Assert.Equal(before, desks.Select(d => Param(d, read) ?? ""));

        // The same dictionary is sent again with commit set, so the committed run plans exactly
        // what the preview planned.
        p["commit"] = true;
        Assert.Equal(affected, (int)Run("modify_elements", p)["affected"]!);
        // string.Join writes null as empty, so "D-1|" means the second desk still has no Mark.
        Assert.Equal(after, string.Join("|", desks.Select(d => Param(d, read))));
    }

    [Fact]
    public void Modify_elements_skips_read_only_parameters_and_answers_an_empty_selection_without_a_plan()
    {
        // Length is computed by Revit, so the element is skipped with a reason and the value stays
        // at the 6000 mm length, 19.6850 ft.
        var (_, wall) = Model();
        var ro = Run("modify_elements", new { element_ids = new[] { wall }, parameter = "Length", value = "1", commit = true });
        Assert.Equal((0, "parameter 'Length' is read-only"), ((int)ro["affected"]!, (string?)ro["skipped"]![0]!["reason"]));
        Assert.Equal("19.6850", Param(wall, "Length"));

        // No doors exist, yet the reply still reports committed mode, with zero matched and zero
        // affected.
        var none = Run("modify_elements", new { category = "doors", parameter = "Mark", value = "1", commit = true });
        Assert.Equal((0, 0, "committed"), ((int)none["matched"]!, (int)none["affected"]!, (string?)none["mode"]));
        // An unresolvable category produces a message instead of counts.
        Assert.Contains("Could not resolve category", (string?)Run("modify_elements", new { category = "spaceships", parameter = "Mark" })["message"]);
    }

    /// <summary>
    /// "{wall}" is replaced with the real wall id. The middle update of three takes the failing
    /// values, so each case checks that one bad item does not stop the items around it.
    /// </summary>
    [Theory]
    [InlineData("abc", "Mark", "x", "Invalid element ID format")]
    [InlineData("999999", "Mark", "x", "Element not found in model")]
    [InlineData("{wall}", "Nope", "x", "Parameter 'Nope' not found on this element")]
    [InlineData("{wall}", "Length", "1", "Parameter 'Length' is read-only (calculated by Revit)")]
    [InlineData("{wall}", "Structural", "yes", "Failed to set value — type mismatch")]
    [InlineData("{wall}", "Unconnected Height", "tall", "Failed to set value — type mismatch")]
    [InlineData("{wall}", "Base Constraint", "Level 1", "Failed to set value — type mismatch")]
    public void Update_parameters_reports_a_failing_item_and_still_applies_the_others(string id, string name, string value, string error)
    {
        var (desks, wall) = Model();
        var reply = Run("update_parameters", new
        {
            updates = new[]
            {
                new { element_id = desks[1], parameter_name = "Mark", value = "D-2", unit = "" },
                new { element_id = id.Replace("{wall}", wall), parameter_name = name, value, unit = "" },
                new { element_id = wall, parameter_name = "Comments", value = "kept", unit = "" },
            },
        });
        // Exactly the middle item fails; the desk Mark and the wall Comments are both written.
        Assert.Equal((2, 1), ((int)reply["updated"]!, (int)reply["failed"]!));
        Assert.Equal((id.Replace("{wall}", wall), error), ((string?)reply["errors"]![0]!["element_id"], (string?)reply["errors"]![0]!["error"]));
        // The failed writes leave Unconnected Height at 9.8425 ft (3000 mm) and Structural at "0".
        Assert.Equal(("D-2", "kept", "9.8425", "0"), (Param(desks[1], "Mark"), Param(wall, "Comments"), Param(wall, "Unconnected Height"), Param(wall, "Structural")));
    }

    /// <summary>
    /// The examples trace the conversion: 2.5 m is 2500 mm, and 2500 / 304.8 = 8.2021; 120 in is 10
    /// ft; "10 m2" gives 10 × 10.7639 = 107.6426. A "250mm" value with unit mm gives 250 / 304.8 =
    /// 0.8202, but with an empty unit it is kept as 250 feet. An unrecognised unit such as "yards"
    /// keeps the number as feet.
    /// </summary>
    [Theory]
    [InlineData("3000", "mm", "9.8425")]
    [InlineData("2.5", "m", "8.2021")]
    [InlineData("250", "cm", "8.2021")]
    [InlineData("120", "in", "10.0000")]
    [InlineData("10", "ft", "10.0000")]
    [InlineData("10", "m2", "107.6426")]
    [InlineData("250mm", "mm", "0.8202")]
    [InlineData("250mm", "", "250.0000")]
    [InlineData("12", "yards", "12.0000")]
    public void Update_parameters_converts_a_length_from_its_unit_to_feet(string value, string? unit, string feet)
    {
        var (_, wall) = Model();
        var reply = Run("update_parameters", new { updates = new[] { new { element_id = wall, parameter_name = "Unconnected Height", value, unit } } });
        Assert.Equal(1, (int)reply["updated"]!);
        Assert.Equal(feet, Param(wall, "Unconnected Height"));
    }

    /// <summary>update_parameters has no preview and writes; step 2 fails, its error under "error", "Error"
    /// (create_view) or, from the element selector, "message" (delete_elements).</summary>
    static object[] Plan(string wall, string failing = "create_walls") => new object[]
    {
        new { action = "update_parameters", parameters = new { updates = new[] { new { element_id = wall, parameter_name = "Comments", value = "planned" } } } },
        new { action = "revit_create_levels", parameters = new { name = "L3", elevation = 8000 } },
        failing switch
        {
            "create_view" => new { action = failing, parameters = new { view_type = "bogus" } },
            "delete_elements" => (object)new { action = failing, parameters = new { category = "Sofas" } },
            _ => new { action = "create_walls", @params = new { level = "Nowhere", start_x = 0, start_y = 0, end_x = 3000, end_y = 0 } },
        },
        new { action = "create_grids", parameters = new { name = "Z", start_x = 0, start_y = 0, end_x = 0, end_y = 5000 } },
    };

    [Fact]
    public void Run_plan_preview_dry_runs_every_step_and_changes_nothing()
    {
        var (_, wall) = Model();
        var steps = Plan(wall).Select(s => JObject.FromObject(s)).ToList();
        steps[1]["parameters"]!["commit"] = true;   // the plan's mode wins over a step's own

        // With no mode given, the plan runs as a preview.
        var reply = Run("run_plan", new { steps });
        Assert.Equal(("preview", 4), ((string?)reply["mode"], (int)reply["total_steps"]!));
        // The step listed as revit_create_levels is reported as create_levels.
        Assert.Equal(new[] { "update_parameters", "create_levels", "create_walls", "create_grids" }, reply["steps"]!.Select(s => (string?)s["action"]));
        // update_parameters and the failing create_walls step report no mode; the other two steps
        // report preview.
        Assert.Equal(new[] { null, "preview", null, "preview" }, reply["steps"]!.Select(s => (string?)s["result"]!["mode"]));
        // The third step's error is reported inside its result, and the step after it still runs.
        Assert.Equal("A valid 'level' is required.", (string?)reply["steps"]![2]!["result"]!["error"]);
        // There are still two levels, the comment is still empty and there are still no grids, so
        // even update_parameters, which has no preview of its own, wrote nothing.
        Assert.Equal((2, "", 0), ((int)Run("get_levels")["count"]!, Param(wall, "Comments"), (int)Query("grids")["summary"]!["matched"]!));

        // An unknown action rejects the whole plan, even in commit mode, before any step writes.
        var unknown = Run("run_plan", new { mode = "commit", steps = steps.Append(JObject.FromObject(new { action = "make_coffee" })) });
        Assert.Equal("Unknown action 'make_coffee' in plan.", (string?)unknown["error"]);
        Assert.Equal((2, ""), ((int)Run("get_levels")["count"]!, Param(wall, "Comments")));
        // A plan without a steps array is rejected with an error.
        Assert.Contains("'steps' array is required", (string?)Run("run_plan", new { mode = "commit" })["error"]);
    }

    /// <summary>
    /// Each row gives strict, the failing action, the executed count, the rolled_back flag, the
    /// expected level names, the wall's Comments and the grid count.
    /// </summary>
    [Theory]
    [InlineData(true, "create_walls", 3, true, new[] { "Level 1", "Level 2" }, "", 0)]
    [InlineData(true, "create_view", 3, true, new[] { "Level 1", "Level 2" }, "", 0)]
    [InlineData(true, "delete_elements", 3, true, new[] { "Level 1", "Level 2" }, "", 0)]
    [InlineData(false, "create_walls", 4, false, new[] { "Level 1", "Level 2", "L3" }, "planned", 1)]
    public void Run_plan_commit_rolls_back_every_step_on_a_failure_when_strict_and_keeps_the_rest_when_not(bool strict, string failing, int executed, bool rolledBack, string[] levels, string comments, int grids)
    {
        var (_, wall) = Model();
        // The element count is taken here so a strict rollback can be shown to restore it.
        var before = Run("query_elements")["summary"]!["matched"]!;

        // The mode is matched regardless of case, since "COMMIT" runs as a commit.
        var reply = Run("run_plan", new { mode = "COMMIT", strict, steps = Plan(wall, failing) });
        Assert.Equal(("committed", executed, rolledBack), ((string?)reply["mode"], (int)reply["executed"]!, (bool)reply["rolled_back"]!));
        // A strict plan stops at and reports the failing step as index 2, so three steps ran. A
        // non-strict plan runs all four steps and reports no failed_step.
        Assert.Equal(strict ? 2 : (int?)null, (int?)reply.SelectToken("failed_step.step"));
        // The level step still reports committed in its own result, even when the strict plan
        // later rolls it back.
        Assert.Equal("committed", (string?)reply["steps"]![1]!["result"]!["mode"]);

        Assert.Equal(levels, Run("get_levels")["levels"]!.Select(l => (string?)l["name"]));
        Assert.Equal((comments, grids), (Param(wall, "Comments"), (int)Query("grids")["summary"]!["matched"]!));
        // After a rollback, the total element count matches the count taken before the plan.
        if (strict) Assert.Equal((int)before, (int)Run("query_elements")["summary"]!["matched"]!);
    }

    [Fact]
    public async Task A_write_sent_while_the_dispatch_event_is_still_pending_is_served_by_that_run()
    {
        _ = new RevitModel();
        // Any runs left queued by earlier scenarios are drained, so the single take below sees
        // only this test's work.
        while (Host.Queue.TryTake(out _)) { }
        var dispatcher = new RequestDispatcher();
        ExecuteRequest Level(string name, int mm) => new() { Action = "create_level", Parameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(new { name, elevation = mm, commit = true })) };

        var first = dispatcher.DispatchAsync(Level("L3", 8000));
        // The second request arrives while the first dispatch is still waiting for the host.
        var second = dispatcher.DispatchAsync(Level("L4", 12000));   // raised again before the host ran the first
        // One queued run is taken and executed; both requests must complete from it, and both
        // levels must appear.
        Assert.True(Host.Queue.TryTake(out var run));
        run();

        await Task.WhenAll(first, second);
        Assert.Equal(new[] { "Level 1", "Level 2", "L3", "L4" }, Run("get_levels")["levels"]!.Select(l => (string?)l["name"]));
    }
}
