/*
 * Reports the active view's name, id and scale, plus its view type, detail level and discipline as
 * enum names.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetCurrentViewInfoOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;

            return new
            {
                name = view.Name,
                type = view.ViewType.ToString(),
                id = view.Id.IdStr(),
                scale = view.Scale,
                detail_level = view.DetailLevel.ToString(),
                discipline = view.Discipline.ToString(),
            };
        }
    }
}
