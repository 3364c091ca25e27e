/*
 * Finds model items that match a condition and can make them the current selection.
 * FindItemsOperation builds a Navisworks Search from a category, property, operator and value.
 * FindItemsByNameOperation instead scans the items itself for a case-insensitive substring of the
 * display name. Both read their parameters through NavisworksHelpers and can copy all matches into
 * the current selection. Both return the total match count and at most limit name/type entries.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public class FindItemsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string category = NavisworksHelpers.GetString(parameters, "category", "Item");
            string property = NavisworksHelpers.GetString(parameters, "property", "Name");
            string opStr = NavisworksHelpers.GetString(parameters, "operator", "contains");
            string value = NavisworksHelpers.GetString(parameters, "value", "");
            int limit = NavisworksHelpers.GetInt(parameters, "limit", 50);
            bool select = NavisworksHelpers.GetBool(parameters, "select", false);

            // Starting from every item and searching descendants and self applies the condition
            // across the whole model tree. The condition itself comes from BuildCondition.
            Search search = new Search();
            search.Selection.SelectAll();
            search.Locations = SearchLocations.DescendantsAndSelf;
            search.SearchConditions.Add(NavisworksHelpers.BuildCondition(category, property, opStr, value));

            ModelItemCollection found = search.FindAll(doc, false);
            if (select) doc.CurrentSelection.CopyFrom(found);

            // found counts all matches, while shown counts only the capped list: 120 matches with
            // the default limit of 50 give found = 120 and shown = 50. A zero or negative limit
            // gives an empty list.
            var items = found.Take(limit).Select(it => new { name = it.DisplayName, type = it.ClassDisplayName }).ToList();
            return new { found = found.Count, shown = items.Count, items, selected = select };
        }
    }

    public class FindItemsByNameOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string pattern = NavisworksHelpers.GetString(parameters, "pattern");
            if (string.IsNullOrEmpty(pattern)) throw new ArgumentException("pattern is required");
            int limit = NavisworksHelpers.GetInt(parameters, "limit", 50);
            bool select = NavisworksHelpers.GetBool(parameters, "select", false);

            var matches = new ModelItemCollection();
            foreach (ModelItem item in NavisworksHelpers.AllItems(doc))
            {
                // A null display name becomes an empty string, so that item never matches the
                // non-empty pattern.
                var n = item.DisplayName ?? "";
                // The test is case-insensitive: the pattern "wall" matches an item named "Basic
                // Wall".
                if (n.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(item);
            }
            if (select) doc.CurrentSelection.CopyFrom(matches);

            var items = matches.Take(limit).Select(it => new { name = it.DisplayName, type = it.ClassDisplayName }).ToList();
            return new { pattern, found = matches.Count, shown = items.Count, items, selected = select };
        }
    }
}
