/*
 * Reports on the open document without changing it: a fixed health response, the document's title,
 * path, units and per-model names, and a count of all items grouped by class. Health check needs
 * no document. The other two get theirs from RequireDocument and ignore the parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    public class HealthCheckOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            return new { ok = true, app = "navisworks", version = "1.0.0" };
        }
    }

    public class GetDocumentInfoOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var models = new List<object>();
            foreach (Model m in doc.Models)
            {
                // A model with no root item, or with a null file name, gets empty strings instead
                // of nulls.
                models.Add(new
                {
                    name = m.RootItem != null ? m.RootItem.DisplayName : "",
                    file_name = m.FileName ?? "",
                    source_file_name = m.SourceFileName ?? ""
                });
            }
            return new
            {
                title = doc.Title,
                path = doc.FileName,
                units = doc.Units.ToString(),
                is_clear = doc.IsClear,
                models_count = doc.Models.Count,
                models
            };
        }
    }

    public class GetModelStatisticsOperation : INavisworksOperation
    {
        public object Execute(Document doc, Dictionary<string, object> parameters)
        {
            doc = NavisworksHelpers.RequireDocument();
            var classCounts = new Dictionary<string, int>();
            int total = 0;
            foreach (var item in NavisworksHelpers.AllItems(doc))
            {
                total += 1;
                // Items with a null class display name are counted together under "(none)".
                var key = item.ClassDisplayName ?? "(none)";
                // For a new key TryGetValue leaves c at 0, so the first item stores 1.
                classCounts.TryGetValue(key, out int c);
                classCounts[key] = c + 1;
            }
            // The list is sorted by count with the largest first, and total_items equals the sum
            // of all counts.
            var top = classCounts.OrderByDescending(kv => kv.Value)
                .Select(kv => new { name = kv.Key, count = kv.Value }).ToList();
            return new { total_items = total, by_class = top };
        }
    }
}
