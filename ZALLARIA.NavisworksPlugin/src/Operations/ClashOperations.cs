/*
 * Runs, pages through and deletes clash tests, each found by a case-insensitive match on display
 * name among the direct children of the clash tests root, with the first match winning. Each
 * Execute ignores the passed document and uses the one from RequireDocument. Running a single test
 * or reading its results goes through a SavedItemReference that is created while scanning and then
 * resolved back to a ClashTest. Reading results walks the whole result tree but builds records
 * only for one page, within a time budget, so callers page by re-calling with the returned
 * next_offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    // ------------------------------------------------------------------
    // Clash operations (augment-only — never delete model geometry).
    // Tests are located by case-insensitive name; the first match wins.
    // ------------------------------------------------------------------

    public class RunClashTestOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var testName = NavisworksHelpers.GetString(parameters, "name");

            var clashDoc = doc.GetClash();
            var ran = new List<string>();
            // A missing or empty name runs all tests instead of failing.
            if (string.IsNullOrEmpty(testName))
            {
                clashDoc.TestsData.TestsRunAllTests();
                // Re-read the tests via the public TestsData.Value path
                var root = clashDoc.TestsData.Value.TestsRoot;
                // The reported names come only from ClashTest items directly under the root, so a
                // test inside a subfolder is not listed here.
                foreach (SavedItem c in ((GroupItem)root).Children)
                {
                    if (c is ClashTest t) ran.Add(t.DisplayName);
                }
            }
            else
            {
                SavedItemReference match = null;
                foreach (SavedItem child in ((GroupItem)clashDoc.TestsData.Value.TestsRoot).Children)
                {
                    if (child is ClashTest t && String.Equals(t.DisplayName, testName, StringComparison.OrdinalIgnoreCase))
                    {
                        match = clashDoc.TestsData.CreateReference(child);
                        break;
                    }
                }
                if (match == null)
                {
                    throw new InvalidOperationException($"Clash test '{testName}' not found");
                }
                var test = (ClashTest)clashDoc.TestsData.ResolveReference(match);
                clashDoc.TestsData.TestsRunTest(test);
                // The requested name is reported rather than the test's DisplayName, so the
                // caller's casing is echoed back.
                ran.Add(testName);
            }

            return new
            {
                test_names = ran
            };
        }
    }

    public class GetClashResultsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Accept either ``test_name`` (canonical) or ``name`` (historic alias).
            var testName = NavisworksHelpers.GetString(parameters, "test_name");
            if (string.IsNullOrEmpty(testName))
                testName = NavisworksHelpers.GetString(parameters, "name");
            // Both keys being empty is an error, unlike the run operation, where an empty name
            // means all tests.
            if (string.IsNullOrEmpty(testName))
                throw new ArgumentException("test_name or name is required");

            // Defensive pagination.  Clash tests can have very many results,
            // so default to a small page; the caller can re-call with a
            // larger offset/limit when more is needed.
            var offset = NavisworksHelpers.GetInt(parameters, "offset", 0);
            // Neither value is range-checked, so a limit of zero or less builds no records but
            // still counts every result.
            var limit = NavisworksHelpers.GetInt(parameters, "limit", 200);

            var clashDoc = doc.GetClash();
            // Resolve the saved test ref first via TestsData.
            SavedItemReference testRef = null;
            foreach (SavedItem child in ((GroupItem)clashDoc.TestsData.Value.TestsRoot).Children)
            {
                if (child is ClashTest t && String.Equals(t.DisplayName, testName, StringComparison.OrdinalIgnoreCase))
                {
                    testRef = clashDoc.TestsData.CreateReference(child);
                    break;
                }
            }
            if (testRef == null)
            {
                throw new InvalidOperationException($"Clash test '{testName}' not found");
            }
            // ``budget_ms`` lets the caller cap how long we spend building
            // records for the requested page.  Default 10 s.
            var budgetMs = NavisworksHelpers.GetInt(parameters, "budget_ms", 10_000);
            var test = (ClashTest)clashDoc.TestsData.ResolveReference(testRef);

            // The status is read before the walk and returned as its enum name.
            var status = test.Status.ToString();

            // Walk the results tree one branch at a time, building records
            // only for the requested page (offset, limit) and only while
            // within ``budgetMs`` milliseconds; every result is still counted.
            var sw = Stopwatch.StartNew();
            int index = 0;
            int attempted = 0;
            int skipped = 0;
            var results = new List<object>();
            // Each top-level child is handed to VisitClashResults with a null group, which
            // supplies every result below it together with its group.
            foreach (SavedItem branch in ((GroupItem)test).Children)
            {
                NavisworksHelpers.VisitClashResults(branch, null, (r, group) =>
                {
                    // The window is [offset, offset + limit): with offset 200 and limit 100,
                    // indexes 200 to 299 qualify. The attempted == 0 test lets at least one record
                    // be tried even when the budget is already spent, so each call can make
                    // progress.
                    if (index >= offset && index < offset + limit &&
                        (attempted == 0 || sw.ElapsedMilliseconds < budgetMs))
                    {
                        attempted++;
                        try
                        {
                            results.Add(NavisworksHelpers.BuildClashRecord(r, testName, group));
                        }
                        catch
                        {
                            // A failed record still counts as attempted, so next_offset moves past
                            // it instead of retrying it forever.
                            skipped++;
                        }
                    }
                    // Every result is counted, even after the page or budget is exhausted, so
                    // total_found is the full result count.
                    index++;
                });
            }

            return new
            {
                test_name = testName,
                status,
                total_found = index,
                offset,
                limit,
                returned = results.Count,
                skipped,
                next_offset = offset + attempted,
                results
            };
        }
    }

    public class DeleteClashTestOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name is required");

            var clashDoc = doc.GetClash();
            var testsData = clashDoc.TestsData;
            // Walk the saved tests, locate by name, then route through
            // TestsData.TestsRemoveAt(parent, index).
            ClashTestFolder root = testsData.Value.TestsRoot;
            // idx counts every child, folders included, so it matches the position in root's
            // Children that TestsRemoveAt expects.
            int idx = 0;
            foreach (SavedItem child in ((GroupItem)root).Children)
            {
                if (child is ClashTest ct &&
                    String.Equals(ct.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Returning here removes only the first matching test and stops the loop from
                    // running over a collection that has just changed.
                    testsData.TestsRemoveAt(root, idx);
                    return new { name, deleted = true };
                }
                idx++;
            }
            throw new InvalidOperationException($"Clash test '{name}' not found");
        }
    }
}
