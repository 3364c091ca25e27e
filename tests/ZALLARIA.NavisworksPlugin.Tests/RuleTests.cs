/*
 * Calls NavisworksHelpers directly on the freshly opened model to pin down the rules the router
 * actions depend on. These rules cover how operators become search conditions and how named sets
 * and viewpoints are found inside nested folders. They also cover how clash types and statuses are
 * parsed, how results nested in groups are counted and visited, and how integer parameters are
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Xunit;
using ZALLARIA.NavisworksPlugin.Operations;
using static ZALLARIA.NavisworksPlugin.Tests.Nw;

namespace ZALLARIA.NavisworksPlugin.Tests
{
    /// <summary>The rules the operations rest on: NavisworksHelpers' conditions, lookups, clash parsing and counting.</summary>
    public class RuleTests
    {
        private readonly Document _doc = Open();

        /// <summary>
        /// Operators are trimmed and matched regardless of case, and values also ignore case, so
        /// equals with "duct a" finds Duct A.
        /// </summary>
        [Theory]
        [InlineData("equals", "duct a", "Duct A")]
        [InlineData("contains", "UCT", "Duct A,Duct B")]
        [InlineData(" StartsWith ", "wall", "Wall A,Wall B")]
        [InlineData("ENDSWITH", " a", "Wall A,Duct A,Pipe A")]
        public void BuildCondition_turns_each_operator_into_a_wildcard_match(string op, string value, string expected)
        {
            var search = new Search();
            search.Selection.SelectAll();
            search.SearchConditions.Add(NavisworksHelpers.BuildCondition("Item", "Name", op, value));
            Assert.Equal(expected, string.Join(",", search.FindAll(_doc, false).Select(i => i.DisplayName)));
        }

        /// <summary>
        /// A missing operator and an unknown one both throw an ArgumentException whose message
        /// starts with Unknown operator.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("like")]
        public void BuildCondition_refuses_other_operators(string op) =>
            Assert.StartsWith("Unknown operator", Assert.Throws<ArgumentException>(() => NavisworksHelpers.BuildCondition("Item", "Name", op, "x")).Message);

        /// <summary>
        /// "ducts" finds the set inside the Walls folder first. "Walls" reaches that folder before
        /// the search set of the same name and fails, and "Roof" matches nothing.
        /// </summary>
        [Theory]
        [InlineData("ducts", "Duct A,Duct B")]
        [InlineData("Walls", "'Walls' is not a selection or search set")]
        [InlineData("Roof", "Set 'Roof' not found")]
        public void Named_sets_are_found_depth_first_and_a_folder_of_the_same_name_shadows_a_set(string name, string expected)
        {
            var ducts = new Search();
            ducts.Selection.SelectAll();
            // "=" is accepted as an operator alongside the word forms.
            ducts.SearchConditions.Add(NavisworksHelpers.BuildCondition("Item", "Type", "=", "duct"));
            var folder = new FolderItem { DisplayName = "Walls" };
            folder.Children.Add(new SelectionSet(ducts) { DisplayName = "Ducts" });
            _doc.SelectionSets.RootItem.Children.Add(folder);
            TypeSets(); // adds Ducts, Walls and Pipes after the folder
            // list_sets names a nested set by its folder path and lists it before the root sets
            // added later.
            Assert.Equal("Walls/Ducts", (string)Run("list_sets")["sets"][0]["name"]);
            string actual;
            try { actual = string.Join(",", NavisworksHelpers.ResolveNamedSet(_doc, name).Select(i => i.DisplayName)); }
            catch (InvalidOperationException e) { actual = e.Message; }
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void Viewpoint_lookup_skips_a_folder_of_the_same_name_and_looks_inside()
        {
            // The folder Lobby is passed over and the search goes inside it, returning the
            // viewpoint LOBBY, matched regardless of case.
            var folder = new FolderItem { DisplayName = "Lobby" };
            var inner = new SavedViewpoint(new Viewpoint()) { DisplayName = "LOBBY" };
            folder.Children.Add(inner);
            _doc.SavedViewpoints.RootItem.Children.Add(folder);
            Assert.Same(inner, NavisworksHelpers.FindSavedViewpoint(_doc.SavedViewpoints.RootItem, "lobby"));
            Assert.Null(NavisworksHelpers.FindSavedViewpoint(_doc.SavedViewpoints.RootItem, "Roof"));
        }

        /// <summary>
        /// null falls back to Hard, and names are trimmed and matched regardless of case.
        /// </summary>
        [Theory]
        [InlineData(null, ClashTestType.Hard)]
        [InlineData(" clearance ", ClashTestType.Clearance)]
        [InlineData("DUPLICATE", ClashTestType.Duplicate)]
        public void ParseClashType_reads_names_and_defaults_to_hard(string s, ClashTestType expected) =>
            Assert.Equal(expected, NavisworksHelpers.ParseClashType(s));

        /// <summary>
        /// Unlike null, a blank name is not defaulted and throws.
        /// </summary>
        [Theory]
        [InlineData("  ")]
        public void ParseClashType_refuses_other_names(string s) =>
            Assert.Throws<ArgumentException>(() => NavisworksHelpers.ParseClashType(s));

        [Fact]
        public void Results_are_counted_through_groups_and_report_their_nearest_result_group()
        {
            // C1 sits directly in the test, C2 in group G, and C3 in a plain GroupItem inside G.
            var test = new ClashTest();
            var group = new ClashResultGroup { DisplayName = "G" };
            var folder = new GroupItem();
            folder.Children.Add(new ClashResult { DisplayName = "C3" });
            group.Children.Add(new ClashResult { DisplayName = "C2" });
            group.Children.Add(folder);
            test.Children.Add(new ClashResult { DisplayName = "C1" });
            test.Children.Add(group);

            int count = 0;
            // All three results are counted through both levels. The visitor passes the nearest
            // ClashResultGroup's name, so C3 reports G through the plain folder and C1 reports
            // none, printing an empty name.
            NavisworksHelpers.CountClashResults(test, ref count);
            var seen = new List<string>();
            NavisworksHelpers.VisitClashResults(test, null, (r, g) => seen.Add(r.DisplayName + ":" + g));
            Assert.Equal((3, "C1: C2:G C3:G"), (count, string.Join(" ", seen)));
        }

        /// <summary>
        /// Statuses are trimmed and lower-cased, and null maps to new.
        /// </summary>
        [Theory]
        [InlineData("Reviewed", "reviewed")]
        [InlineData(" ACTIVE ", "active")]
        [InlineData(null, "new")]
        public void Clash_statuses_map_to_a_closed_set(string status, string expected) =>
            Assert.Equal(expected, NavisworksHelpers.MapClashStatus(status));

        /// <summary>
        /// 2.9 is truncated to 2 and a numeric string parses. "4.2" as a string does not parse as
        /// an int and, like null, falls back to the default 7.
        /// </summary>
        [Theory]
        [InlineData(2.9, 2)]
        [InlineData("42", 42)]
        [InlineData("4.2", 7)]
        [InlineData(null, 7)]
        public void GetInt_truncates_parses_and_falls_back(object value, int expected) =>
            Assert.Equal(expected, NavisworksHelpers.GetInt(new Dictionary<string, object> { ["n"] = value }, "n", 7));
    }
}
