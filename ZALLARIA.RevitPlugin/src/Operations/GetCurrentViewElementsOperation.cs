/*
 * Lists the elements collected for the active view of the active document as records of id,
 * category and name. The list is capped at max_results, which is read with 500 as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetCurrentViewElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            // Passing the view id limits collection to what that view shows, and
            // WhereElementIsNotElementType drops type elements.
            FilteredElementCollector collector = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType();

            List<object> elements = collector
                .Take(maxResults)
                .Select(e => (object)new
                {
                    id = e.Id.IdStr(),
                    category = e.Category?.Name ?? "Unknown",
                    name = e.Name,
                })
                .ToList();

            return new
            {
                view_name = view.Name,
                elements = elements,
                count = elements.Count,
            };
        }
    }
}
