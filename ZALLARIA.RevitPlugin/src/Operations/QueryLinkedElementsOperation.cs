using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Count and sample elements inside a loaded Revit link —
    /// the coordination check ("which MEP rooms sit in the architect's space
    /// boundaries", "does the structural model have a footing under this wall")
    /// that otherwise means opening a second Revit.
    ///
    /// Read-only against a different Document; elements are selected with the
    /// same selection parameters as find_elements.
    /// </summary>
    public class QueryLinkedElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;

            // With no link name, the first loaded link is used.
            string linkArg = ParameterHelpers.GetString(parameters, "link", null);
            bool includeParams = ParameterHelpers.GetBool(parameters, "include_parameters", false);
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            RevitLinkInstance inst = LinkUtil.Resolve(doc, linkArg);
            if (inst == null)
                return new { error = "No Revit link found.", available = LinkUtil.LoadedLinkNames(doc) };

            // This returns null for a link instance whose model isn't loaded.
            Document link = inst.GetLinkDocument();
            if (link == null)
                return new { error = $"Link '{inst.Name}' is not loaded.", available = LinkUtil.LoadedLinkNames(doc) };

            // Selection runs in the link's own Document, so element ids and parameter values are
            // the link's, not the host's.
            SelectionResult res = ElementSelector.Select(link, parameters);
            if (res.Error != null) return res.Error;
            List<Element> all = res.Matched;

            // Only the 25 largest categories are kept; elements without a category are grouped
            // under "(none)".
            Dictionary<string, int> byCategory = all
                .GroupBy(e => e.Category != null ? e.Category.Name : "(none)")
                .OrderByDescending(g => g.Count())
                .Take(25)
                .ToDictionary(g => g.Key, g => g.Count());

            return new Dictionary<string, object>
            {
                ["link"] = inst.Name,
                ["summary"] = new { total_in_category = res.TotalInCategory, matched = all.Count, by_category = byCategory },
                ["sample"] = all.Take(maxResults).Select(e => ElementUtil.Serialize(e, link, includeParams)).ToList(),
                ["sample_truncated"] = all.Count > maxResults
            };
        }
    }

    internal static class LinkUtil
    {
        /// <summary>Resolve a link by instance or type name; with no name, the first loaded instance (else the first one).</summary>
        public static RevitLinkInstance Resolve(Document doc, string name)
        {
            var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>().ToList();

            // Prefers a loaded instance, but falls back to an unloaded one so the caller can
            // report it as not loaded.
            if (string.IsNullOrEmpty(name))
                return links.FirstOrDefault(l => l.GetLinkDocument() != null) ?? links.FirstOrDefault();

            // Substring match on the instance name, then on the link type name. The first hit
            // wins, so a short name can pick any of several links.
            return links.FirstOrDefault(l => (l.Name ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? links.FirstOrDefault(l =>
                {
                    Element et = doc.GetElement(l.GetTypeId());
                    return et != null && et.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                });
        }

        /// <summary>
        /// Unloaded links are left out of this list.
        /// </summary>
        public static List<string> LoadedLinkNames(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(l => l.GetLinkDocument() != null)
                .Select(l => l.Name).ToList();
    }
}
