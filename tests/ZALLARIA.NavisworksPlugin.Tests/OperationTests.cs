/*
 * Drives every router action by name through Run, against the model opened for each test, and
 * checks the JSON each action answers. Most clash tests first build the Ducts, Walls and Pipes
 * search sets and a hard test between ducts and walls. They then read the results back through
 * other actions, so one test often covers several actions in sequence. Names passed in another
 * case, such as "hard", "HARD", "g1" or "mine", show that lookups ignore case. Visualization tests
 * read colours, transparency and hidden items straight from the document's Models collections
 * rather than through the router.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;
using Xunit;
using static ZALLARIA.NavisworksPlugin.Tests.Nw;

namespace ZALLARIA.NavisworksPlugin.Tests
{
    /// <summary>One test per router action, on a fresh document opened from test-model.json.</summary>
    public class OperationTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own freshly opened
        /// document and no state carries over between tests.
        /// </summary>
        private readonly Document _doc = Open();

        /// <summary>
        /// Shared setup: one hard test named Hard between the Ducts and Walls sets, run once. It
        /// yields Clash1 (Duct A with Wall A) and Clash2 (Duct A with Wall B), and the run passes
        /// "hard" to exercise the case-insensitive test lookup.
        /// </summary>
        private static void HardDuctsVsWalls()
        {
            TypeSets();
            Run("create_clash_test", new { name = "Hard", selectionA = "Ducts", selectionB = "Walls" });
            Run("run_clash_test", new { name = "hard" });
        }

        /// <summary>
        /// Results of one clash test, Hard by default, taken from the results array that
        /// get_clash_results answers.
        /// </summary>
        private static JToken Clashes(string test = "Hard") => Run("get_clash_results", new { test_name = test })["results"];
        private static JToken Groups() => Run("list_clash_groups", new { test_name = "Hard" })["groups"];

        // ---- document
        [Fact]
        public void Health_check_answers_without_a_document()
        {
            // Clearing the active document shows that health_check needs no document to answer.
            Autodesk.Navisworks.Api.Application.ActiveDocument = null;
            Assert.Equal("navisworks", (string)Run("health_check")["app"]);
        }

        [Fact]
        public void Get_document_info_describes_the_opened_model()
        {
            var r = Run("get_document_info");
            // One tuple compares title, units, clear flag and model count together: a model loaded
            // from test-model.json is not clear and holds exactly one model.
            Assert.Equal(("test-model.json", "Feet", false, 1), ((string)r["title"], (string)r["units"], (bool)r["is_clear"], (int)r["models_count"]));
            Assert.Equal(("Test.nwc", "Test.rvt"), ((string)r["models"][0]["name"], (string)r["models"][0]["source_file_name"]));
            Assert.EndsWith("test-model.json", (string)r["path"]);
        }

        [Fact]
        public void Get_model_statistics_counts_items_by_class()
        {
            var r = Run("get_model_statistics");
            Assert.Equal(8, (int)r["total_items"]);
            var byClass = r["by_class"].ToDictionary(c => (string)c["name"], c => (int)c["count"]);
            // The five classes add up to the 8 total items: 2 walls, 2 ducts, 1 pipe, 2 layers and
            // 1 file.
            Assert.Equal(new[] { 2, 2, 1, 2, 1 }, new[] { "Wall", "Duct", "Pipe", "Layer", "File" }.Select(k => byClass[k]));
        }

        // ---- clash tests
        [Fact]
        public void Create_clash_test_resolves_both_sets_and_list_clash_tests_shows_it()
        {
            TypeSets();
            // The type is given in lower case and comes back as Clearance; Pipes resolves to 1
            // item and Walls to 2.
            var r = Run("create_clash_test", new { name = "Gap", type = "clearance", tolerance = 0.75, selectionA = "Pipes", selectionB = "Walls" });
            Assert.Equal(("Clearance", 1, 2), ((string)r["type"], (int)r["selectionALength"], (int)r["selectionBLength"]));
            var t = Run("list_clash_tests")["tests"].Single();
            // A test that has not been run reports status New and a result count of 0.
            Assert.Equal(("Gap", "Clearance", 0.75, "New", 0), ((string)t["name"], (string)t["type"], (double)t["tolerance"], (string)t["status"], (int)t["resultCount"]));
        }

        [Fact]
        public void Run_clash_test_finds_hard_clearance_and_duplicate_clashes()
        {
            TypeSets();
            Run("create_clash_test", new { name = "Hard", selectionA = "Ducts", selectionB = "Walls" });
            Run("create_clash_test", new { name = "Gap", type = "Clearance", tolerance = 0.75, selectionA = "Pipes", selectionB = "Walls" });
            Run("create_clash_test", new { name = "Dup", type = "Duplicate", selectionA = "Walls", selectionB = "Walls" });
            // With no name, run_clash_test runs every test and returns their names in creation
            // order.
            Assert.Equal(new[] { "Hard", "Gap", "Dup" }, Run("run_clash_test")["test_names"].Select(n => (string)n));

            Assert.Equal(new[] { "Duct A|Wall A", "Duct A|Wall B" }, Clashes().Select(c => $"{c["item1"]["name"]}|{c["item2"]["name"]}"));
            // Hard clashes report a distance of -1.0, while the clearance test reports the real
            // 0.5 gap, which falls inside its 0.75 tolerance.
            Assert.Equal(new[] { -1.0, -1.0 }, Clashes().Select(c => (double)c["distance"]));
            Assert.Equal(new[] { 0.5, 0.5 }, Clashes("Gap").Select(c => (double)c["distance"]));
            // A duplicate test of Walls against Walls yields a single pair rather than a mirrored
            // second one.
            Assert.Equal("Wall A|Wall B", Clashes("Dup").Select(c => $"{c["item1"]["name"]}|{c["item2"]["name"]}").Single());
            Assert.Contains("not found", Fails("run_clash_test", new { name = "Nope" }));
        }

        [Fact]
        public void Get_clash_results_pages_and_describes_each_clash()
        {
            HardDuctsVsWalls();
            // The test is named through name and in upper case. Offset 1 with limit 1 skips
            // Clash1, so of 2 results 1 is returned and next_offset is 1 + 1 = 2.
            var r = Run("get_clash_results", new { name = "HARD", offset = 1, limit = 1 });
            Assert.Equal((2, 1, 2), ((int)r["total_found"], (int)r["returned"], (int)r["next_offset"]));
            var c = Clashes()[0];
            Assert.Equal(("Clash1", "new", "Hard"), ((string)c["name"], (string)c["status"], (string)c["sourceTest"]));
            Assert.Equal(new[] { 2.5, 0.5, 1.5 }, new[] { "x", "y", "z" }.Select(k => (double)c["clashPoint"][k]));
            var item = c["item1"];
            Assert.Equal(("Duct A", "Duct", "L1", "Test.nwc", "11111111-2222-3333-4444-555555555555", "Supply Air"),
                ((string)item["name"], (string)item["className"], (string)item["level"], (string)item["sourceModel"], (string)item["guid"], (string)item["properties"]["Element::System"]));
            Assert.Equal("L1", (string)c["item2"]["level"]); // Wall A has no Level: found on its layer
        }

        [Fact]
        public void Get_clash_image_selects_the_pair_and_returns_a_png_of_the_requested_size()
        {
            HardDuctsVsWalls();
            // clash_name is matched regardless of case. clash2 is the Duct A / Wall B result, and
            // the image action leaves that pair selected, as the check after the image shows.
            var r = Run("get_clash_image", new { test_name = "Hard", clash_name = "clash2", width = 40, height = 20 });
            // The base64 payload is decoded into a Bitmap to prove it is a real image of exactly
            // 40 by 20 pixels.
            using (var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String((string)r["image_base64"]))))
                Assert.Equal((true, "png", 40, 20), ((bool)r["ok"], (string)r["mime"], bmp.Width, bmp.Height));
            Assert.Equal(new[] { "Duct A", "Wall B" }, Names(Run("get_current_selection")["items"]));
        }

        [Fact]
        public void Focus_clash_selects_the_pair_and_frames_the_view_on_it()
        {
            HardDuctsVsWalls();
            // The second result is Clash2, and its id is the guid that focus_clash accepts in
            // place of a clash name.
            var guid = (string)Clashes()[1]["id"];
            Run("focus_clash", new { test_name = "Hard", guid });
            Assert.Equal(new[] { "Duct A", "Wall B" }, Names(Run("get_current_selection")["items"]));
            var p = Run("get_current_viewpoint")["position"]; // box of the pair: x 0..10, y -1..2, z 0..3
            // The centre is (5, 0.5, 1.5) and the largest side is 10, so the camera sits at centre
            // plus (10, -10, 10) = (15, -9.5, 11.5). The pipe viewpoint test below follows the
            // same rule.
            Assert.Equal(new[] { 15, -9.5, 11.5 }, new[] { "x", "y", "z" }.Select(k => (double)p[k]));
            Assert.Contains("did not match", Fails("focus_clash", new { test_name = "Hard", clash_name = "Clash9" }));
        }

        [Fact]
        public void Set_clash_results_writes_status_and_priority_by_guid()
        {
            HardDuctsVsWalls();
            var guid = (string)Clashes()[0]["id"];
            // There are three writes: the real guid with a status and a priority, an unknown guid
            // "x", and one with no guid at all. Only the first is written, and the other two give
            // a single still_unmatched count.
            var r = Run("set_clash_results", new { writes = new object[] { new { guid, status = "approved", priority = "High" }, new { guid = "x" }, new { status = "Active" } } });
            Assert.Equal((1, 1, 1, 1), ((int)r["written"], (int)r["still_unmatched"], (int)r["status_set"], (int)r["priority_set"]));
            Assert.Equal(("approved", "High"), ((string)Clashes()[0]["status"], (string)Clashes()[0]["priority"]));
            // Done is not a valid status, so the call reports an error prefixed with status: in
            // its errors array instead of failing outright.
            Assert.StartsWith("status:", (string)Run("set_clash_results", new { writes = new[] { new { guid, status = "Done" } } })["errors"][0]);
        }

        [Fact]
        public void Delete_clash_test_removes_it()
        {
            HardDuctsVsWalls();
            Assert.True((bool)Run("delete_clash_test", new { name = "hard" })["deleted"]);
            // testCount drops to 0 because Hard was the only test.
            Assert.Equal(0, (int)Run("list_clash_tests")["testCount"]);
        }

        [Fact]
        public void Set_clash_selections_replaces_one_side_for_the_next_run()
        {
            HardDuctsVsWalls();
            var r = Run("set_clash_selections", new { name = "Hard", selectionA = "Pipes" });
            // Only selectionA is given, so side B resolves 0 items and keeps its walls.
            Assert.Equal((1, 0), ((int)r["resolved_a"], (int)r["resolved_b"]));
            Run("run_clash_test", new { name = "Hard" });
            Assert.Equal(0, (int)Run("list_clash_tests")["tests"][0]["resultCount"]); // Pipe A stays 0.5 off the walls
        }

        // ---- clash groups
        [Fact]
        public void List_clash_groups_counts_results_in_each_group()
        {
            HardDuctsVsWalls();
            Run("create_clash_group", new { test_name = "Hard", group_name = "G1" });
            Run("create_clash_group", new { test_name = "Hard", group_name = "G2" });
            // Both results move into G2, which leaves G1 empty.
            Run("add_clashes_to_group", new { test_name = "Hard", group_name = "G2", clash_names = new[] { "Clash1", "Clash2" } });
            var r = Run("list_clash_groups", new { test_name = "hard" });
            // The test is queried as "hard" to check the case-insensitive lookup: 2 groups, G1
            // holding 0 results and G2 holding 2.
            Assert.Equal((2, "G1:0 G2:2"), ((int)r["groupCount"], string.Join(" ", r["groups"].Select(g => $"{g["name"]}:{g["resultCount"]}"))));
        }

        [Fact]
        public void Add_clashes_to_group_moves_the_named_results_into_the_group()
        {
            HardDuctsVsWalls();
            Run("create_clash_group", new { test_name = "Hard", group_name = "G1" });
            // Clash7 does not exist and is skipped, so only 2 of the three names are added; the
            // order of the names does not matter.
            Assert.Equal(2, (int)Run("add_clashes_to_group", new { test_name = "Hard", group_name = "g1", clash_names = new[] { "Clash2", "Clash7", "Clash1" } })["addedCount"]);
            Assert.Equal(new[] { "Clash1:G1", "Clash2:G1" }, Clashes().Select(c => $"{c["name"]}:{c["group"]}"));
            // resultCount still counts results nested inside groups, so moving both results into
            // G1 keeps it at 2.
            Assert.Equal(2, (int)Run("list_clash_tests")["tests"][0]["resultCount"]);
            // An unknown group fails with its name in the message, even when no clash_names are
            // given.
            Assert.Contains("Group 'G9' not found", Fails("add_clashes_to_group", new { test_name = "Hard", group_name = "G9" }));
        }

        [Fact]
        public void Set_clash_group_status_sets_the_group_and_its_results()
        {
            HardDuctsVsWalls();
            Run("create_clash_group", new { test_name = "Hard", group_name = "G1" });
            Run("add_clashes_to_group", new { test_name = "Hard", group_name = "G1", clash_names = new[] { "Clash1" } });
            // The status is given in lower case. The group shows it as Reviewed, while its result
            // shows reviewed, the lower-case form get_clash_results uses.
            Assert.True((bool)Run("set_clash_group_status", new { test_name = "Hard", group_name = "G1", status = "reviewed" })["applied"]);
            Assert.Equal("Reviewed", (string)Groups()[0]["status"]);
            Assert.Equal("reviewed", (string)Clashes().Single(c => (string)c["group"] == "G1")["status"]);
            // Fixed is not accepted, and the answer lists the 5 statuses that are.
            Assert.Equal(5, Run("set_clash_group_status", new { test_name = "Hard", group_name = "G1", status = "Fixed" })["validValues"].Count());
        }

        [Fact]
        public void Delete_clash_group_removes_it_from_the_test()
        {
            HardDuctsVsWalls();
            Run("create_clash_group", new { test_name = "Hard", group_name = "G1" });
            Assert.True((bool)Run("delete_clash_group", new { test_name = "Hard", group_name = "G1" })["deleted"]);
            Assert.Empty(Groups());
            // Deleting the same group a second time fails.
            Assert.Contains("not found", Fails("delete_clash_group", new { test_name = "Hard", group_name = "G1" }));
        }

        // ---- sets
        [Fact]
        public void List_sets_names_search_and_selection_sets()
        {
            TypeSets();
            Select("Pipe");
            Run("create_selection_set", new { name = "Mine" });
            // The search sets keep the TypeSets order Ducts, Walls, Pipes. Only the selection set
            // carries explicitCount, here 1 for the single pipe, and the lambda appends it.
            Assert.Equal(new[] { "Ducts:search", "Walls:search", "Pipes:search", "Mine:selection:1" },
                Run("list_sets")["sets"].Select(s => $"{s["name"]}:{s["type"]}" + (s["explicitCount"] != null ? ":" + s["explicitCount"] : "")));
        }

        [Fact]
        public void Create_selection_set_keeps_the_current_selection()
        {
            // The action refuses while nothing is selected.
            Assert.Contains("Nothing is currently selected", Fails("create_selection_set", new { name = "Mine" }));
            Select("a");
            // Four items have an a in their name in either case: Wall A, Wall B, Duct A and Pipe
            // A.
            Assert.Equal(4, (int)Run("create_selection_set", new { name = "Mine" })["count"]);
            // Deselecting first proves that the items come from the stored set rather than from
            // the live selection; the set is then read back as "mine".
            Run("deselect_all");
            Assert.Equal(new[] { "Wall A", "Wall B", "Duct A", "Pipe A" }, Names(Run("get_selection_set_items", new { name = "mine" })["items"]));
        }

        [Fact]
        public void Create_search_set_counts_current_matches()
        {
            // The upper-case value AIR still matches two items, so the comparison ignores case.
            var r = Run("create_search_set", new { name = "Air", category = "Element", property = "System", value = "AIR" });
            Assert.Equal(2, (int)r["count"]);
            // Being the only set, it comes first in the list and is marked as a search set.
            Assert.Equal("search", (string)Run("list_sets")["sets"][0]["type"]);
        }

        [Fact]
        public void Get_selection_set_items_runs_a_search_set_and_caps_the_list()
        {
            TypeSets();
            // limit 1 caps the item list but not count: 2 walls are found and 1 is shown.
            var r = Run("get_selection_set_items", new { name = "WALLS", limit = 1 });
            Assert.Equal((2, 1, "Wall A"), ((int)r["count"], (int)r["shown"], (string)r["items"][0]["name"]));
            Assert.Contains("Set 'Roofs' not found", Fails("get_selection_set_items", new { name = "Roofs" }));
        }

        [Fact]
        public void Execute_search_set_counts_matches_and_refuses_explicit_sets()
        {
            TypeSets();
            // The search set is run against the model and finds the 2 ducts.
            Assert.Equal(2, (int)Run("execute_search_set", new { name = "Ducts" })["count"]);
            Select("Wall");
            Run("create_selection_set", new { name = "Mine" });
            // A selection set stores items rather than a query, so execute_search_set refuses it.
            Assert.Contains("is an explicit set", Fails("execute_search_set", new { name = "Mine" }));
        }

        [Fact]
        public void Delete_set_removes_it()
        {
            TypeSets();
            // Lower-case "walls" still deletes the Walls set, leaving the other two sets in their
            // order.
            Assert.True((bool)Run("delete_set", new { name = "walls" })["deleted"]);
            Assert.Equal(new[] { "Ducts", "Pipes" }, Names(Run("list_sets")["sets"]));
        }

        // ---- selection and properties
        [Fact]
        public void Find_items_matches_a_property_condition_and_can_select()
        {
            // @operator escapes the C# keyword. Category and property are given in lower case, and
            // System ending with air matches the 2 ducts.
            var r = Run("find_items", new { category = "element", property = "system", @operator = "endsWith", value = "air", select = true, limit = 1 });
            Assert.Equal((2, 1, "Duct A"), ((int)r["found"], (int)r["shown"], (string)r["items"][0]["name"]));
            // select applies to every match, not only the one item shown under limit 1.
            Assert.Equal(new[] { "Duct A", "Duct B" }, Names(Run("get_current_selection")["items"]));
            // Value A matches Wall A, Wall B, Duct A and Pipe A, ignoring case; Wall B matches
            // through the a in "Wall".
            Assert.Equal(4, (int)Run("find_items", new { value = "A" })["found"]); // default: Item Name contains
        }

        [Fact]
        public void Find_items_by_name_matches_part_of_the_name()
        {
            var r = Run("find_items_by_name", new { pattern = "WALL" });
            // The pattern is in upper case, and without select nothing gets selected.
            Assert.Equal((2, false), ((int)r["found"], (bool)r["selected"]));
            Assert.Equal(new[] { "Wall A", "Wall B" }, Names(r["items"]));
            // Calling with no parameters at all fails on the missing pattern.
            Assert.Contains("pattern is required", Fails("find_items_by_name"));
        }

        [Fact]
        public void Get_current_selection_reports_count_and_capped_items()
        {
            Select("Duct");
            var r = Run("get_current_selection", new { limit = 1 });
            // limit 1 caps the items while count still reports both ducts, and each item carries
            // its type.
            Assert.Equal((2, 1, "Duct"), ((int)r["count"], (int)r["shown"], (string)r["items"][0]["type"]));
        }

        [Fact]
        public void Get_element_properties_dumps_every_category_of_the_named_or_selected_item()
        {
            var r = Run("get_element_properties", new { name = "duct a" });
            var props = r["propertyCategories"].SelectMany(c => c["properties"].Select(p => $"{c["category"]}/{p["name"]}={p["value"]}"));
            // Properties are flattened as category/name=value, keeping the category order Item
            // then Element and the property order inside each category.
            Assert.Equal(new[] { "Item/Name=Duct A", "Item/Type=Duct", "Element/Level=L1", "Element/System=Supply Air", "Element/Width=1.5" }, props);
            Select("Pipe");
            // Without a name, the action falls back to the current selection, here the single
            // pipe.
            Assert.Equal("Pipe A", (string)Run("get_element_properties")["name"]);
            Assert.Contains("Item 'Roof' not found", Fails("get_element_properties", new { name = "Roof" }));
        }

        [Fact]
        public void Select_all_selects_every_item()
        {
            // All 8 items are selected, layers and file included, which matches total_items from
            // the statistics.
            Assert.Equal(8, (int)Run("select_all")["selected"]);
            Assert.Equal(8, (int)Run("get_current_selection")["count"]);
        }

        [Fact]
        public void Deselect_all_clears_the_selection()
        {
            Run("select_all");
            Run("deselect_all");
            Assert.Equal(0, (int)Run("get_current_selection")["count"]);
        }

        // ---- visualization (overrides are read back from the document)
        [Fact]
        public void Color_elements_overrides_the_selection_colour_clamped()
        {
            Assert.Contains("Nothing is currently selected", Fails("color_elements"));
            Select("Duct");
            // Channels run from 0 to 255. 51 maps to 51/255 = 0.2, and 300 is clamped to 255,
            // giving 1.0, while the answer echoes the 300 as it was given.
            var r = Run("color_elements", new { r = 0, g = 51, b = 300 });
            Assert.Equal((2, 300), ((int)r["colored"], (int)r["b"]));
            // Colours are keyed by model item in the document, so Duct B is looked up to check
            // that the override reached it.
            var c = _doc.Models.Colors[Item(_doc, "Duct B")];
            Assert.Equal((0.0, 0.2, 1.0), (c.R, c.G, c.B));
        }

        [Fact]
        public void Set_transparency_clamps_to_one()
        {
            Select("Wall");
            // 1.7 is clamped to the 0 to 1 range, and the answer reports the clamped value.
            Assert.Equal(1.0, (double)Run("set_transparency", new { transparency = 1.7 })["transparency"]);
            // There is one transparency entry for each selected wall.
            Assert.Equal(new[] { 1.0, 1.0 }, _doc.Models.Transparencies.Values);
        }

        [Fact]
        public void Hide_elements_hides_the_selection()
        {
            Select("Pipe");
            // Only the single pipe is hidden.
            Assert.Equal(1, (int)Run("hide_elements")["hidden"]);
            Assert.Equal("Pipe A", _doc.Models.Hidden.Single().DisplayName);
        }

        [Fact]
        public void Unhide_all_shows_every_item()
        {
            // Four items are hidden, yet unhide_all reports all 8 items as unhidden.
            Select("a");
            Run("hide_elements");
            Assert.Equal(8, (int)Run("unhide_all")["unhidden"]);
            Assert.Empty(_doc.Models.Hidden);
        }

        [Fact]
        public void Isolate_elements_hides_all_but_the_selection_its_ancestors_and_descendants()
        {
            Select("Duct A");
            var r = Run("isolate_elements");
            // Of 8 items, Duct A stays visible together with its layer L1 and the file above it,
            // so 8 - 3 = 5 are hidden. isolated counts only the one selected item.
            Assert.Equal((1, 5), ((int)r["isolated"], (int)r["hidden"]));
            Assert.Equal(new[] { "Duct B", "L2", "Pipe A", "Wall A", "Wall B" }, _doc.Models.Hidden.Select(i => i.DisplayName).OrderBy(n => n));
        }

        [Fact]
        public void Reset_overrides_clears_colours_transparency_and_hiding()
        {
            Select("Duct");
            // Each override is applied with its default parameters, so reset has all three kinds
            // to clear.
            Run("color_elements");
            Run("set_transparency");
            Run("hide_elements");
            Assert.True((bool)Run("reset_overrides")["reset"]);
            // The three collections added together must be empty.
            Assert.Equal(0, _doc.Models.Colors.Count + _doc.Models.Transparencies.Count + _doc.Models.Hidden.Count);
        }

        // ---- viewpoints
        [Fact]
        public void List_viewpoints_lists_saved_viewpoints_with_their_folder_path()
        {
            Run("save_viewpoint", new { name = "V1" });
            // A folder holding a viewpoint is added straight to the document, to check that
            // list_viewpoints reports nested viewpoints by their folder path.
            var folder = new FolderItem { DisplayName = "Views" };
            folder.Children.Add(new SavedViewpoint(new Viewpoint()) { DisplayName = "V2" });
            _doc.SavedViewpoints.RootItem.Children.Add(folder);
            var r = Run("list_viewpoints");
            // The count of 2 covers the root V1 and the nested V2, which is named Views/V2.
            Assert.Equal((2, "V1,Views/V2"), ((int)r["count"], string.Join(",", Names(r["viewpoints"]))));
        }

        [Fact]
        public void Save_viewpoint_adds_a_named_viewpoint()
        {
            // Saving without a name fails.
            Assert.Contains("name is required", Fails("save_viewpoint"));
            Assert.Equal("Start", (string)Run("save_viewpoint", new { name = "Start" })["name"]);
            Assert.Equal("Start", (string)Run("list_viewpoints")["viewpoints"][0]["name"]);
        }

        [Fact]
        public void Goto_viewpoint_restores_the_camera_saved_before_it_moved()
        {
            Select("Pipe");
            // The camera is framed on the pipe before saving and then moved to the ducts, so
            // goto_viewpoint has to restore the stored camera.
            _doc.ActiveView.FocusOnCurrentSelection();
            Run("save_viewpoint", new { name = "Pipe" });
            Select("Duct");
            _doc.ActiveView.FocusOnCurrentSelection();
            Assert.Equal("Pipe", (string)Run("goto_viewpoint", new { name = "PIPE" })["name"]);
            var p = Run("get_current_viewpoint")["position"]; // Pipe A: centre (5.5, 2.75, 1.5), size 2.5
            // The centre (5.5, 2.75, 1.5) plus (2.5, -2.5, 2.5) gives (8, 0.25, 4), the same
            // offset rule seen for the clash pair.
            Assert.Equal(new[] { 8, 0.25, 4 }, new[] { "x", "y", "z" }.Select(k => (double)p[k]));
            Assert.Contains("Viewpoint 'Roof' not found", Fails("goto_viewpoint", new { name = "Roof" }));
        }

        [Fact]
        public void Get_current_viewpoint_reports_the_camera()
        {
            var r = Run("get_current_viewpoint");
            // 11 * sqrt(3) is the length of a diagonal offset of 11 on each axis, the same pattern
            // the position checks above follow.
            Assert.Equal(("Perspective", 11 * Math.Sqrt(3)), ((string)r["projection"], (double)r["focalDistance"]));
        }

        [Fact]
        public void Delete_viewpoint_removes_it()
        {
            Run("save_viewpoint", new { name = "V1" });
            // The viewpoint is deleted through its lower-case name.
            Assert.True((bool)Run("delete_viewpoint", new { name = "v1" })["deleted"]);
            Assert.Equal(0, (int)Run("list_viewpoints")["count"]);
        }
    }
}
