/*
 * Places instances of a loaded family type at one or more millimetre points. The family type must
 * resolve or an error is returned. The level is optional, and a level name that does not resolve
 * switches quietly to placement without a level. Without 'commit' the operation previews one entry
 * per point; with it, the type is activated and every instance is created in one transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALLARIA.RevitPlugin.Operations
{
    // ---- family placement ---------------------------------------------------
    public class PlaceFamilyOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            string family = ParameterHelpers.GetString(parameters, "family_name");
            string typeName = ParameterHelpers.GetString(parameters, "type_name");
            string levelName = ParameterHelpers.GetString(parameters, "level");

            var symbol = OperationHelpers.ResolveFamilySymbol(doc, family, typeName);
            if (symbol == null)
                return new
                {
                    error = $"Family type '{family} : {typeName}' not found.",
                    suggestion = "Call revit_get_available_family_types to see loaded types.",
                };
            // A null level is not treated as an error: the preview then shows a null level, and
            // placement uses the overload that takes no level.
            var level = OperationHelpers.ResolveLevel(doc, levelName);
            var pts = ParameterHelpers.GetFilters(parameters, "points");
            // A top-level 'x' is treated as one inline point when no 'points' list is given.
            if (pts.Count == 0 && parameters.ContainsKey("x"))
                pts.Add(parameters);
            if (pts.Count == 0)
                return new { error = "Provide 'points' (each with x/y/z in mm)." };

            if (!commit)
                return CreateLevelsOperation.Preview("instances", pts.Select(_ => (object)
                    new { family = symbol.FamilyName, type = symbol.Name,
                          level = level?.Name }).ToList());

            var results = new List<object>();
            using (var t = new Transaction(doc, "ZALLARIA: place family"))
            {
                t.Start();
                // A family type must be active before instances of it can be placed, and
                // activating it changes the document, so this step runs inside the transaction and
                // before the loop.
                if (!symbol.IsActive) symbol.Activate();
                foreach (var p in pts)
                {
                    // All three coordinates default to 0 mm when absent.
                    var pt = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(p, "x", 0), "mm"),
                                     Units.LengthToInternal(ParameterHelpers.GetDouble(p, "y", 0), "mm"),
                                     Units.LengthToInternal(ParameterHelpers.GetDouble(p, "z", 0), "mm"));
                    // Instances are created as non-structural whichever overload is used.
                    var fi = level != null
                        ? doc.Create.NewFamilyInstance(pt, symbol, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(pt, symbol, StructuralType.NonStructural);
                    results.Add(new { id = RevitCompat.IdStr(fi.Id) });
                }
                t.Commit();
            }
            return CreateLevelsOperation.Committed("instances", results);
        }
    }
}
