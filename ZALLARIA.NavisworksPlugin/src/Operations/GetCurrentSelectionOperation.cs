/*
 * Reports on model items. GetCurrentSelectionOperation lists the selected items up to a limit.
 * GetElementPropertiesOperation returns every property category and property of one item. That
 * item is the first whose display name equals the name parameter, ignoring case, or the first
 * selected item when no name is given; either case throws when nothing fits.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System.Linq;
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public class GetCurrentSelectionOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            int limit = NavisworksHelpers.GetInt(parameters, "limit", 100);
            var selection = doc.CurrentSelection.SelectedItems;
            // count is the full selection size, so it can exceed shown when more than limit items
            // (default 100) are selected.
            var items = selection.Take(limit).Select(it => new { name = it.DisplayName, type = it.ClassDisplayName }).ToList();
            return new { count = selection.Count, shown = items.Count, items };
        }
    }

    public class GetElementPropertiesOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            string name = NavisworksHelpers.GetString(parameters, "name");

            ModelItem item = null;
            if (!string.IsNullOrEmpty(name))
            {
                // The first case-insensitive match wins, and later items with the same name are
                // never reached.
                foreach (ModelItem it in NavisworksHelpers.AllItems(doc))
                    if (string.Equals(it.DisplayName, name, System.StringComparison.OrdinalIgnoreCase)) { item = it; break; }
                if (item == null) throw new System.InvalidOperationException($"Item '{name}' not found");
            }
            else
            {
                var selection = doc.CurrentSelection.SelectedItems;
                if (selection.Count == 0) throw new System.InvalidOperationException("No item selected and no name provided");
                item = selection.First();
            }

            var categories = new List<object>();
            foreach (PropertyCategory cat in item.PropertyCategories)
            {
                var props = new List<object>();
                foreach (DataProperty prop in cat.Properties)
                {
                    string val;
                    // A property whose value cannot be turned into display text becomes
                    // "(unreadable)" instead of making the whole result fail.
                    try { val = prop.Value.ToDisplayString(); } catch { val = "(unreadable)"; }
                    props.Add(new { name = prop.DisplayName, value = val });
                }
                categories.Add(new { category = cat.DisplayName, properties = props });
            }
            return new { name = item.DisplayName, type = item.ClassDisplayName, propertyCategories = categories };
        }
    }
}
