/*
 * Selects or clears the whole model selection. SelectAllOperation gathers every item that
 * NavisworksHelpers.AllItems yields into one collection and makes it the current selection. It
 * then reports how many items were selected. DeselectAllOperation clears the current selection.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public class SelectAllOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var all = new ModelItemCollection();
            foreach (ModelItem item in NavisworksHelpers.AllItems(doc)) all.Add(item);
            doc.CurrentSelection.CopyFrom(all);
            return new { selected = all.Count };
        }
    }

    public class DeselectAllOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            doc.CurrentSelection.Clear();
            return new { deselected = true };
        }
    }
}
