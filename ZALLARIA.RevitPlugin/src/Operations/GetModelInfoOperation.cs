/*
 * Builds a one-shot summary of the active document: title, project number and address, Revit
 * version, level names, element counts for a fixed list of common categories, linked model names,
 * worksharing state and file path. Each category count runs its own collector over non-type
 * elements.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class GetModelInfoOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument!.Document;
        
        var categoryCounts = new Dictionary<string, int>();
        var commonCategories = new[] { "Doors", "Windows", "Walls", "Floors", "Ceilings", "Rooms", "Structural Columns", "Structural Framing", "Mechanical Equipment", "Ducts", "Pipes", "Curtain Walls", "Stairs", "Railings" };
        
        foreach (var cat in commonCategories)
        {
            var bic = CategoryMapper.Map(cat);
            // Names CategoryMapper cannot map are skipped, so they are absent from category_counts
            // rather than reported as 0.
            if (bic == BuiltInCategory.INVALID) continue;

            var count = new FilteredElementCollector(doc)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .GetElementCount();
            
            categoryCounts[cat] = count;
        }

        // Levels are sorted by elevation, lowest first, while link type names keep collector
        // order.
        var levels = new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => l.Name)
            .ToList();

        var links = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkType))
            .Cast<RevitLinkType>()
            .Select(l => l.Name)
            .ToList();

        return new
        {
            title = doc.Title,
            project_number = doc.ProjectInformation?.Number ?? "",
            address = doc.ProjectInformation?.Address ?? "",
            version = doc.Application.VersionName,
            levels = levels,
            category_counts = categoryCounts,
            linked_models = links,
            is_workshared = doc.IsWorkshared,
            file_path = doc.PathName
        };
    }
}
