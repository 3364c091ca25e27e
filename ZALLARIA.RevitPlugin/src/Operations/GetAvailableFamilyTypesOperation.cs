/*
 * Lists every loaded family type (FamilySymbol) in the active document, optionally narrowed to one
 * category, as family name, type name, id string and category name, together with a count.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetAvailableFamilyTypesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var categoryFilter = ZALLARIA.Shared.Helpers.ParameterHelpers.GetString(parameters, "category");

            var collector = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
            
            if (!string.IsNullOrEmpty(categoryFilter))
            {
                var builtInCategory = CategoryMapper.Map(categoryFilter);
                // An unrecognized category name is ignored rather than rejected, so the call then
                // returns types from all categories.
                if (builtInCategory != BuiltInCategory.INVALID)
                {
                    collector = collector.OfCategory(builtInCategory);
                }
            }

            // Types with no category are reported as "Unknown"; total always equals the list
            // length.
            var types = collector.Cast<FamilySymbol>()
                .Select(fs => new 
                {
                    FamilyName = fs.FamilyName,
                    TypeName = fs.Name,
                    TypeId = RevitCompat.IdStr(fs.Id),
                    Category = fs.Category?.Name ?? "Unknown"
                })
                .ToList();

            return new 
            {
                types = types,
                total = types.Count
            };
        }
    }
}
