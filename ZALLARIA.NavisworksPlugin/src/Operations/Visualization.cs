/*
 * Operations that change how the current selection or the whole model is displayed, using
 * permanent color, transparency and hidden-state overrides. Each ignores the passed document and
 * re-reads the active one through RequireDocument. The selection-based operations throw when
 * nothing is selected, and each operation returns an anonymous object of counts or settings.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    public class ColorElementsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var items = doc.CurrentSelection.SelectedItems;
            if (items.Count == 0) throw new InvalidOperationException("Nothing is currently selected");

            // Channels are 0–255 and default to red. They are scaled and clamped to 0–1, so r=300
            // gives 1.0 while the reply still reports 300.
            int r = NavisworksHelpers.GetInt(parameters, "r", 255);
            int g = NavisworksHelpers.GetInt(parameters, "g", 0);
            int b = NavisworksHelpers.GetInt(parameters, "b", 0);

            var color = new Autodesk.Navisworks.Api.Color(
                NavisworksHelpers.Clamp01(r / 255.0),
                NavisworksHelpers.Clamp01(g / 255.0),
                NavisworksHelpers.Clamp01(b / 255.0));

            doc.Models.OverridePermanentColor(items, color);
            return new { colored = items.Count, r = r, g = g, b = b };
        }
    }

    public class SetTransparencyOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var items = doc.CurrentSelection.SelectedItems;
            if (items.Count == 0) throw new InvalidOperationException("Nothing is currently selected");

            // Defaults to 0.5, and values are clamped, so 1.5 becomes 1.
            double transparency = NavisworksHelpers.Clamp01(NavisworksHelpers.GetDouble(parameters, "transparency", 0.5));
            doc.Models.OverridePermanentTransparency(items, transparency);
            return new { affected = items.Count, transparency = transparency };
        }
    }

    public class HideElementsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var items = doc.CurrentSelection.SelectedItems;
            if (items.Count == 0) throw new InvalidOperationException("Nothing is currently selected");

            // Hides exactly the selected items; ancestors and descendants are not touched here.
            doc.Models.SetHidden(items, true);
            return new { hidden = items.Count };
        }
    }

    public class UnhideAllOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var all = new ModelItemCollection();
            // Gathers every item of every model so one SetHidden call can clear all hidden flags.
            foreach (var m in NavisworksHelpers.AllItems(doc)) all.Add(m);
            doc.Models.SetHidden(all, false);
            return new { unhidden = all.Count };
        }
    }

    public class IsolateElementsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var selected = doc.CurrentSelection.SelectedItems;
            if (selected.Count == 0) throw new InvalidOperationException("Nothing is currently selected");

            // The keep set starts with the selection and is widened below.
            var keep = new HashSet<Autodesk.Navisworks.Api.ModelItem>(selected);
            // Hiding an ancestor or descendant of a selected item would hide its geometry too.
            foreach (var s in selected)
            {
                foreach (ModelItem a in s.AncestorsAndSelf) keep.Add(a);
                foreach (ModelItem d in s.Descendants) keep.Add(d);
            }
            var allItems = new ModelItemCollection();
            var toHide = new ModelItemCollection();

            foreach (var item in NavisworksHelpers.AllItems(doc))
            {
                allItems.Add(item);
                if (!keep.Contains(item)) toHide.Add(item);
            }

            // Unhides everything first so kept items that were hidden earlier become visible, then
            // hides the rest. Reversing the two calls would leave nothing hidden.
            doc.Models.SetHidden(allItems, false);
            doc.Models.SetHidden(toHide, true);
            // isolated counts selected items, while hidden counts every item hidden, ancestors and
            // descendants of kept items excluded.
            return new { isolated = selected.Count, hidden = toHide.Count };
        }
    }

    public class ResetOverridesOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            // Clears permanent color and transparency overrides, then unhides every item. The
            // selection is left unchanged.
            doc.Models.ResetAllPermanentMaterials();

            var all = new ModelItemCollection();
            foreach (var m in NavisworksHelpers.AllItems(doc)) all.Add(m);
            doc.Models.SetHidden(all, false);
            return new { reset = true };
        }
    }
}
