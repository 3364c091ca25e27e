/*
 * Places one line-based family instance along a straight line given by two millimetre points.
 * Inputs are read and converted to feet, the level is looked up by exact name, and the family type
 * is found by family and type name. The instance is then created inside a single transaction,
 * which activates the type first if needed. A level name that matches nothing leaves the level
 * null, so placement goes ahead without a reference level instead of failing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class CreateLineBasedElementOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        
        string? familyName = ParameterHelpers.GetString(parameters, "family_name");
        string? typeName = ParameterHelpers.GetString(parameters, "type_name");
        
        // Coordinate inputs are millimetres.
        double startX = ParameterHelpers.GetDouble(parameters, "start_x", 0);
        double startY = ParameterHelpers.GetDouble(parameters, "start_y", 0);
        double startZ = ParameterHelpers.GetDouble(parameters, "start_z", 0);

        double endX = ParameterHelpers.GetDouble(parameters, "end_x", 0);
        double endY = ParameterHelpers.GetDouble(parameters, "end_y", 0);
        double endZ = ParameterHelpers.GetDouble(parameters, "end_z", 0);

        string? levelName = ParameterHelpers.GetString(parameters, "level");

        // Convert mm → Revit internal (feet).
        XYZ p1 = new XYZ(startX / 304.8, startY / 304.8, startZ / 304.8);
        XYZ p2 = new XYZ(endX / 304.8, endY / 304.8, endZ / 304.8);
        
        // Line.CreateBound rejects coincident or too-short endpoints, so leaving every coordinate
        // at its default of 0 makes this throw before any transaction starts.
        Line line = Line.CreateBound(p1, p2);

        Level? level = null;
        if (!string.IsNullOrEmpty(levelName))
        {
            level = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(l => l.Name == levelName);
        }

        FamilySymbol? symbol = FindFamilySymbol(doc, familyName, typeName);
        if (symbol == null)
            throw new ArgumentException($"Family type '{familyName} : {typeName}' not found");

        using (var transaction = new Transaction(doc, "ZALLARIA: Create Line Element"))
        {
            transaction.Start();
            // Activation changes the document, so it has to come after Start, and an inactive
            // symbol cannot be placed.
            if (!symbol.IsActive) symbol.Activate();

            FamilyInstance? instance = null;
            if (level != null)
            {
                instance = doc.Create.NewFamilyInstance(line, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            else
            {
                // No level given: place along the line without a reference level.
                instance = doc.Create.NewFamilyInstance(line, symbol, null, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            }
            transaction.Commit();

            return new
            {
                element_id = instance != null ? RevitCompat.IdStr(instance.Id) : "",
                success = instance != null
            };
        }
    }

    /// <summary>
    /// A null or empty name acts as a wildcard, so with both names empty the first family symbol
    /// the collector yields is returned.
    /// </summary>
    private FamilySymbol? FindFamilySymbol(Document doc, string? familyName, string? typeName)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(fs => 
                (string.IsNullOrEmpty(familyName) || fs.FamilyName == familyName) && 
                (string.IsNullOrEmpty(typeName) || fs.Name == typeName));
    }
}
