/*
 * Answers an element query. ElementSelector picks the matching elements from the request
 * parameters, and the answer always holds a summary with counts by level and by type. Unless the
 * caller asks for a summary only, it also holds a sample of serialized elements. A selector error
 * is returned as the whole response, and diagnostics are added only when the selector produces
 * some.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class QueryElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // Any return mode other than "summary", including unknown ones, includes a sample, so
            // such modes behave like "both".
            var returnMode = (ParameterHelpers.GetString(parameters, "return", "both")
                ?? "both").ToLowerInvariant();
            bool includeParams = ParameterHelpers.GetBool(parameters, "include_parameters", false);
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;

            string catDisplay = sel.CategoryResolved;
            int totalInCategory = sel.TotalInCategory;
            var matched = sel.Matched;

            // Elements with no level name are counted under "(none)", and every level is kept.
            var byLevel = matched
                .GroupBy(e =>
                {
                    var levelName = ElementUtil.LevelName(e, doc);
                    return string.IsNullOrEmpty(levelName) ? "(none)" : levelName;
                })
                .ToDictionary(g => g.Key, g => g.Count());

            // Only the 25 most frequent types are kept. Ties stay in first-appearance order
            // because GroupBy preserves order and OrderByDescending is stable.
            var byType = matched
                .GroupBy(e =>
                {
                    var typeName = ElementUtil.TypeName(e, doc);
                    return string.IsNullOrEmpty(typeName) ? "(none)" : typeName;
                })
                .OrderByDescending(g => g.Count())
                .Take(25)
                .ToDictionary(g => g.Key, g => g.Count());

            var summary = new
            {
                category = catDisplay,
                total_in_category = totalInCategory,
                matched = matched.Count,
                by_level = byLevel,
                by_type = byType
            };

            object diagnostics = sel.BuildDiagnostics(doc, matched);

            var response = new Dictionary<string, object>
            {
                ["summary"] = summary
            };

            if (returnMode != "summary")
            {
                // The sample is the first max_results matches in selector order. With max_results
                // at 0 the sample is empty and is flagged truncated whenever anything matched.
                var sample = matched.Take(maxResults)
                    .Select(e => ElementUtil.Serialize(e, doc, includeParams))
                    .ToList();
                response["sample"] = sample;
                response["sample_truncated"] = matched.Count > maxResults;
            }

            // The diagnostics key is left out entirely when BuildDiagnostics returns null.
            if (diagnostics != null) response["diagnostics"] = diagnostics;

            return response;
        }
    }
}
