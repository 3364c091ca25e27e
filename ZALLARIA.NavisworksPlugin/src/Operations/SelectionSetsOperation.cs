/*
 * Manages saved selection sets, which are either explicit (a stored list of items) or
 * search-based. Listing walks the set tree recursively and records each set with its folder path.
 * Creation stores either the current selection or a search built from category, property, operator
 * and value. The other operations look a set up by name through NavisworksHelpers, and every
 * operation except listing rejects an empty name with ArgumentException.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System;
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public class ListSetsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var list = new List<object>();
            WalkSets(doc.SelectionSets.RootItem, "", list);
            return new { count = list.Count, sets = list };
        }

        /// <summary>
        /// Same depth-first walk as the viewpoint list: a set Doors inside folder Level 1 is listed
        /// as Level 1/Doors. Search sets carry no item count, while explicit sets report how many
        /// items are stored in them.
        /// </summary>
        private void WalkSets(GroupItem group, string prefix, List<object> list)
        {
            foreach (var child in group.Children)
            {
                if (child is SelectionSet ss)
                {
                    if (ss.HasSearch)
                        list.Add(new { name = prefix + ss.DisplayName, type = "search" });
                    else
                        list.Add(new { name = prefix + ss.DisplayName, type = "selection", explicitCount = ss.ExplicitModelItems.Count });
                }
                else if (child is GroupItem gi)
                {
                    WalkSets(gi, prefix + gi.DisplayName + "/", list);
                }
            }
        }
    }

    public class CreateSelectionSetOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            ModelItemCollection items = doc.CurrentSelection.SelectedItems;
            // An empty selection is rejected, so an explicit set created here always has at least
            // one item.
            if (items.Count == 0) throw new InvalidOperationException("Nothing is currently selected");

            var ss = new SelectionSet { DisplayName = name };
            // The set's item list is filled from the current selection at creation time.
            ss.ExplicitModelItems.CopyFrom(items);
            doc.SelectionSets.AddCopy(ss);
            return new { name, count = items.Count };
        }
    }

    public class CreateSearchSetOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            string category = NavisworksHelpers.GetString(parameters, "category", "Item");
            string property = NavisworksHelpers.GetString(parameters, "property", "Name");
            string opStr = NavisworksHelpers.GetString(parameters, "operator", "contains");
            string value = NavisworksHelpers.GetString(parameters, "value", "");

            // Built the same way as in FindItemsOperation: the whole model, descendants and self,
            // and one condition from BuildCondition.
            var search = new Search();
            search.Selection.SelectAll();
            search.Locations = SearchLocations.DescendantsAndSelf;
            search.SearchConditions.Add(NavisworksHelpers.BuildCondition(category, property, opStr, value));

            var set = new SelectionSet(search) { DisplayName = name };
            doc.SelectionSets.AddCopy(set);

            // The search runs once after saving, only to report a count. The set stores the
            // search, not these results.
            ModelItemCollection results = search.FindAll(doc, false);
            return new { name, count = results.Count };
        }
    }

    public class GetSelectionSetItemsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            ModelItemCollection items = NavisworksHelpers.ResolveNamedSet(doc, name);
            int limit = NavisworksHelpers.GetInt(parameters, "limit", 100);
            var list = new List<object>();
            foreach (ModelItem item in items)
            {
                // Stops once limit entries are listed. With a limit of 0 or less the check passes
                // at once and the list stays empty, while count still reports every item
                // ResolveNamedSet returned.
                if (list.Count >= limit) break;
                list.Add(new { name = item.DisplayName, type = item.ClassDisplayName });
            }
            return new { name, count = items.Count, shown = list.Count, items = list };
        }
    }

    public class ExecuteSearchSetOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            SavedItem item = NavisworksHelpers.FindSetByName(doc.SelectionSets.RootItem, name);
            if (item == null) throw new InvalidOperationException($"Set '{name}' not found");
            // Checks run in order: set not found, then a found item that is not a selection set,
            // then an explicit set that has no search.
            if (!(item is SelectionSet ss)) throw new InvalidOperationException($"'{name}' is not a selection set");
            if (!ss.HasSearch) throw new InvalidOperationException($"'{name}' is an explicit set, not a search set");

            // The results are only counted, and the current selection is left as it was.
            ModelItemCollection results = ss.Search.FindAll(doc, false);
            return new { name, count = results.Count };
        }
    }

    public class DeleteSetOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is required");

            SavedItem item = NavisworksHelpers.FindSetByName(doc.SelectionSets.RootItem, name);
            if (item == null) throw new InvalidOperationException($"Set '{name}' not found");

            // Whatever FindSetByName returned is removed, without the type check that
            // ExecuteSearchSetOperation makes.
            doc.SelectionSets.Remove(item);
            return new { name, deleted = true };
        }
    }
}
