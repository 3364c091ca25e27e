/*
 * Implements the clash-detection commands reached through the HTTP server: listing and creating
 * clash tests, creating, listing and deleting result groups, moving named results into a group,
 * and setting a group's status. Each Execute replaces the document it is given with the one
 * returned by NavisworksHelpers.RequireDocument, reads its arguments from the parameter dictionary
 * and finds its test by name. A missing argument throws ArgumentException and an unknown test or
 * group throws InvalidOperationException, which the server sends back as a 500 with the message.
 * Changes go through the document's TestsData calls, and each method returns an anonymous object
 * that is serialised as JSON.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    public class CreateClashGroupOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string testName = NavisworksHelpers.GetString(parameters, "test_name", null);
            string groupName = NavisworksHelpers.GetString(parameters, "group_name", null);
            if (string.IsNullOrEmpty(testName)) throw new ArgumentException("test_name is required");
            if (string.IsNullOrEmpty(groupName)) throw new ArgumentException("group_name is required");

            DocumentClash clashDoc = doc.GetClash();
            ClashTest test = NavisworksHelpers.FindClashTestByName(clashDoc, testName);
            if (test == null) throw new InvalidOperationException($"Test '{testName}' not found");

            // The group is created detached and then copied into the test after the test is
            // resolved through a saved-item reference. No check is made for an existing group of
            // the same name, so a second call adds a second group.
            var newGroup = new ClashResultGroup() { DisplayName = groupName };
            SavedItemReference testRef = clashDoc.TestsData.CreateReference(test);
            ClashTest liveTest = (ClashTest)clashDoc.TestsData.ResolveReference(testRef);
            clashDoc.TestsData.TestsAddCopy(liveTest, newGroup);
            return new { test = testName, group = groupName, created = true };
        }
    }

    public class ListClashGroupsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "test_name", null);
            if (string.IsNullOrEmpty(testName)) throw new ArgumentException("test_name is required");

            ClashTest test = NavisworksHelpers.FindClashTestByName(doc.GetClash(), testName);
            if (test == null) throw new InvalidOperationException($"Test '{testName}' not found");
            var groups = new List<object>();
            // Only group children are listed; results that sit directly under the test are
            // skipped.
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup group)
                {
                    // CountClashResults adds into the counter passed by ref, so each group starts
                    // from its own zero.
                    int resultCount = 0;
                    NavisworksHelpers.CountClashResults(group, ref resultCount);
                    groups.Add(new
                    {
                        name = group.DisplayName,
                        status = group.Status.ToString(),
                        resultCount = resultCount
                    });
                }
            }
            return new { test = testName, groupCount = groups.Count, groups = groups };
        }
    }

    public class AddClashesToGroupOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "test_name", null);
            var groupName = NavisworksHelpers.GetString(parameters, "group_name", null);
            if (string.IsNullOrEmpty(testName)) throw new ArgumentException("test_name is required");
            if (string.IsNullOrEmpty(groupName)) throw new ArgumentException("group_name is required");

            DocumentClash clashDoc = doc.GetClash();
            ClashTest test = NavisworksHelpers.FindClashTestByName(clashDoc, testName);
            if (test == null) throw new InvalidOperationException($"Test '{testName}' not found");

            ClashResultGroup group = null;
            foreach (SavedItem child in test.Children)
            {
                // Group names match case-insensitively and the first match wins: with groups
                // "Pipes" and "PIPES", a request for "pipes" uses the earlier one.
                if (child is ClashResultGroup g && string.Equals(g.DisplayName, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    group = g;
                    break;
                }
            }
            if (group == null) throw new InvalidOperationException($"Group '{groupName}' not found in test '{testName}'");

            var clashNames = new List<string>();
            // clash_names is used only when it arrives as a JArray. Any other shape leaves the
            // list empty, so nothing is moved and addedCount is 0.
            if (parameters.ContainsKey("clash_names"))
            {
                var arr = parameters["clash_names"] as JArray;
                if (arr != null) foreach (var item in arr) clashNames.Add(item.ToString());
            }

            int moved = 0, index = 0;
            var originals = new List<int>();
            SavedItemReference testRef = clashDoc.TestsData.CreateReference(test);
            // index counts every child of the test, groups included, so it is a position in the
            // full child list. Result names match case-sensitively. Example: with children
            // [GroupA, Clash1, Clash2] and clash_names ["Clash2"], Clash2 is copied into the group
            // and index 2 is recorded.
            foreach (SavedItem child in ((ClashTest)clashDoc.TestsData.ResolveReference(testRef)).Children)
            {
                if (child is ClashResult result && clashNames.Contains(result.DisplayName))
                {
                    clashDoc.TestsData.TestsAddCopy(group, result);
                    originals.Add(index);
                    moved++;
                }
                index++;
            }
            // The copies stand in the group now; the originals leave the test, the last first so
            // that the earlier indices still hold.
            for (int i = originals.Count - 1; i >= 0; i--)
                clashDoc.TestsData.TestsRemoveAt((ClashTest)clashDoc.TestsData.ResolveReference(testRef), originals[i]);

            return new { test = testName, group = groupName, addedCount = moved };
        }
    }

    public class SetClashGroupStatusOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "test_name", null);
            var groupName = NavisworksHelpers.GetString(parameters, "group_name", null);
            var statusStr = NavisworksHelpers.GetString(parameters, "status", null);
            if (string.IsNullOrEmpty(testName)) throw new ArgumentException("test_name is required");
            if (string.IsNullOrEmpty(groupName)) throw new ArgumentException("group_name is required");

            DocumentClash clashDoc = doc.GetClash();
            ClashTest test = NavisworksHelpers.FindClashTestByName(clashDoc, testName);
            if (test == null) throw new InvalidOperationException($"Test '{testName}' not found");

            ClashResultGroup group = null;
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup g && string.Equals(g.DisplayName, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    group = g;
                    break;
                }
            }
            if (group == null) throw new InvalidOperationException($"Group '{groupName}' not found in test '{testName}'");

            // The status is parsed case-insensitively only after the test and group are found, so
            // an unknown group still throws first. A missing or unparsable status returns an error
            // object that the server sends with status 200.
            if (!Enum.TryParse(statusStr, true, out ClashResultStatus status))
                return new { error = $"Invalid status '{statusStr}'", validValues = new[] { "New", "Active", "Reviewed", "Approved", "Resolved" } };

            // The document's group and results are read-only: their status changes through the document.
            clashDoc.TestsData.TestsEditResultStatus(group, status);
            // Each direct ClashResult child gets the same status as the group; children of other
            // kinds are left unchanged.
            foreach (SavedItem child in group.Children)
            {
                if (child is ClashResult result)
                    clashDoc.TestsData.TestsEditResultStatus(result, status);
            }

            // status echoes the caller's text, for example "approved", not the parsed enum name.
            return new { applied = true, test = testName, group = groupName, status = statusStr };
        }
    }

    public class DeleteClashGroupOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "test_name", null);
            var groupName = NavisworksHelpers.GetString(parameters, "group_name", null);
            if (string.IsNullOrEmpty(testName)) throw new ArgumentException("test_name is required");
            if (string.IsNullOrEmpty(groupName)) throw new ArgumentException("group_name is required");

            DocumentClash clashDoc = doc.GetClash();
            ClashTest test = NavisworksHelpers.FindClashTestByName(clashDoc, testName);
            if (test == null) throw new InvalidOperationException($"Test '{testName}' not found");

            // groupIndex counts every child, results included, so it holds the group's position
            // among all of the test's children. Only the first case-insensitive match is removed.
            int groupIndex = 0;
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResultGroup cgroup && string.Equals(cgroup.DisplayName, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    clashDoc.TestsData.TestsRemoveAt(test, groupIndex);
                    return new { test = testName, group = groupName, deleted = true };
                }
                groupIndex++;
            }

            throw new InvalidOperationException($"Group '{groupName}' not found in test '{testName}'");
        }
    }

    public class ListClashTestsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var clashDoc = doc.GetClash();
            var tests = new List<object>();
            // Each test yielded from the tests root gets its own zeroed counter before its results
            // are counted.
            foreach (ClashTest test in NavisworksHelpers.EnumerateClashTests(clashDoc.TestsData.Value.TestsRoot))
            {
                int totalResults = 0;
                NavisworksHelpers.CountClashResults(test, ref totalResults);
                tests.Add(new
                {
                    name = test.DisplayName,
                    type = test.TestType.ToString(),
                    tolerance = test.Tolerance,
                    status = test.Status.ToString(),
                    resultCount = totalResults
                });
            }
            return new { testCount = tests.Count, tests = tests };
        }
    }

    public class CreateClashTestOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Without a name, the test is named "Test " plus the local time in yyyyMMdd-HHmmss
            // form, so two unnamed tests created in the same second share a name.
            string name = NavisworksHelpers.GetString(parameters, "name", "Test " + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            var typeStr = NavisworksHelpers.GetString(parameters, "type", "Hard");
            // Defaults are a Hard test with a tolerance of 0.001.
            double tolerance = NavisworksHelpers.GetDouble(parameters, "tolerance", 0.001);
            var selectionA = NavisworksHelpers.GetString(parameters, "selectionA", null);
            var selectionB = NavisworksHelpers.GetString(parameters, "selectionB", null);

            DocumentClash clashDoc = doc.GetClash();
            ClashTest test = new ClashTest();
            test.DisplayName = name;
            test.TestType = NavisworksHelpers.ParseClashType(typeStr);
            test.Tolerance = tolerance;
            int selALen = 0;
            int selBLen = 0;
            // Each selection is optional; an absent side stays empty and reports length 0. A named
            // set is first resolved to model items, which are then copied into the test's
            // selection.
            if (!string.IsNullOrEmpty(selectionA))
            {
                var modelItemsA = NavisworksHelpers.ResolveNamedSet(doc, selectionA);
                test.SelectionA.Selection.CopyFrom(modelItemsA);
                selALen = modelItemsA.Count;
            }
            if (!string.IsNullOrEmpty(selectionB))
            {
                var modelItemsB = NavisworksHelpers.ResolveNamedSet(doc, selectionB);
                test.SelectionB.Selection.CopyFrom(modelItemsB);
                selBLen = modelItemsB.Count;
            }

            // The configured test is added as a copy under the tests root. The response is read
            // from the local object, not from the document's copy.
            clashDoc.TestsData.TestsAddCopy(clashDoc.TestsData.Value.TestsRoot, test);

            return new { created = test.DisplayName, type = test.TestType.ToString(), tolerance = test.Tolerance, selectionA = selectionA, selectionB = selectionB, selectionALength = selALen, selectionBLength = selBLen };
        }
    }
}
