/*
 * Gathers the active document's sheets, orders them by sheet number, and returns one record per
 * sheet along with the total.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// get_sheets. Enumerates every ViewSheet in the document with its number,
    /// name, element id and placed-view count.
    /// </summary>
    public class GetSheetsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber)
                .Select(s => new
                {
                    sheet_number = s.SheetNumber,
                    name = s.Name,
                    element_id = RevitCompat.IdStr(s.Id),
                    placed_view_count = s.GetAllPlacedViews().Count
                })
                .ToList();

            return new { sheets = sheets, count = sheets.Count };
        }
    }
}
