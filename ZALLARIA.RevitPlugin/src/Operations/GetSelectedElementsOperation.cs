/*
 * Returns the current selection in the active document as records of id, category, type name,
 * family name and element name. Selected ids that no longer resolve to an element are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetSelectedElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            Autodesk.Revit.UI.Selection.Selection selection = app.ActiveUIDocument.Selection;

            List<object> selected = selection.GetElementIds()
                .Select(id => doc.GetElement(id))
                .Where(e => e != null)
                .Select(e => (object)new
                {
                    id = e.Id.IdStr(),
                    category = e.Category?.Name ?? "Unknown",
                    type_name = doc.GetElement(e.GetTypeId())?.Name ?? "",
                    family = (e as FamilyInstance)?.Symbol?.FamilyName ?? "",
                    name = e.Name,
                }).ToList();

            return new { selected_elements = selected, count = selected.Count };
        }
    }
}
