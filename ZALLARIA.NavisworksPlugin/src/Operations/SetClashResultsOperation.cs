using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    // ------------------------------------------------------------------
    // zallaria_set_clash_results  (augment path only)
    //
    // Kept narrowly scoped so the no-geometry-deletion guarantee holds:
    //
    //   * Iterates the requested GUID set once and sets the Status (through
    //     the document) and the Priority of each matching ClashResult.
    //   * NEVER touches model items and never removes anything.
    // ------------------------------------------------------------------
    public class SetClashResultsOperation : INavisworksOperation
    {
        /// <summary>
        /// Applies status/priority writes keyed by result GUID across every clash test; each GUID
        /// is applied at most once.
        /// </summary>
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var writes = NavisworksHelpers.GetDictList(parameters, "writes");
            if (writes.Count == 0)
                throw new ArgumentException("writes[] is required");

            var clashDoc = doc.GetClash();

            // Pre-resolve desired values by GUID for O(1) lookup
            var byGuid = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in writes)
            {
                var guid = NavisworksHelpers.GetString(w, "guid");
                // Writes without a GUID are silently dropped and do not count toward
                // still_unmatched.
                if (string.IsNullOrEmpty(guid)) continue;
                // For a duplicate GUID the first write wins; later ones are ignored.
                if (!byGuid.ContainsKey(guid)) byGuid[guid] = w;
            }

            int written = 0;
            int statusSet = 0;
            int prioritySet = 0;
            var errors = new List<string>();

            // Walk every clash test, find results whose GUID matches, and
            // set their status, and their Priority property when present.
            foreach (var test in NavisworksHelpers.EnumerateClashTests(clashDoc.TestsData.Value.TestsRoot))
            {
                // Stops scanning further tests once every requested GUID has been applied.
                if (byGuid.Count == 0) break;
                foreach (SavedItem child in ((GroupItem)test).Children)
                {
                    NavisworksHelpers.VisitClashResults(child, null, (r, group) =>
                    {
                        var guidOf = NavisworksHelpers.SafeGetString(r, "Guid");
                        if (string.IsNullOrEmpty(guidOf) || !byGuid.TryGetValue(guidOf, out var w))
                            return;

                        // ClashResultStatus is an enum — coerce the JSON-side string.
                        var statusS = NavisworksHelpers.GetString(w, "status");
                        if (!string.IsNullOrEmpty(statusS))
                        {
                            try
                            {
                                // Enum.Parse also accepts numeric strings and comma lists, so
                                // values outside the named statuses can get through; bad names
                                // throw and are recorded below.
                                var statusEnum = Enum.Parse(typeof(ClashResultStatus), statusS, ignoreCase: true);
                                // The document's result is read-only: its status changes through the document.
                                clashDoc.TestsData.TestsEditResultStatus(r, (ClashResultStatus)statusEnum);
                                statusSet++;
                            }
                            catch (Exception ex)
                            {
                                // Only the first five error messages are kept, so the response
                                // stays small however many writes fail.
                                if (errors.Count < 5) errors.Add("status: " + ex.Message);
                            }
                        }
                        var prioS = NavisworksHelpers.GetString(w, "priority");
                        if (!string.IsNullOrEmpty(prioS) &&
                            NavisworksHelpers.SafeSet(r, "Priority", prioS)) prioritySet++;
                        // Written counts every matched GUID even when neither property was
                        // actually set.
                        written++;
                        // Removing the GUID keeps a result that appears twice from being patched
                        // twice and makes the remaining count the unmatched total.
                        byGuid.Remove(guidOf);
                    });
                }
            }

            return new
            {
                written,
                still_unmatched = byGuid.Count,
                status_set = statusSet,
                priority_set = prioritySet,
                errors
            };
        }
    }
}
