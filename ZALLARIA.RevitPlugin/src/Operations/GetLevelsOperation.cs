/*
 * Lists every Level in the active document from lowest to highest elevation, giving each its name,
 * elevation in feet and millimetres, and element id, and returns the list with its count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetLevelsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;

            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    name = l.Name,
                    elevation_ft = l.Elevation,
                    elevation_mm = Math.Round(l.Elevation * 304.8),
                    element_id = RevitCompat.IdStr(l.Id)
                })
                .ToList();

            return new { levels = levels, count = levels.Count };
        }
    }
}
