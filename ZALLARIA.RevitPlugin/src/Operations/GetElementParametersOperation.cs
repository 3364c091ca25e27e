/*
 * Returns every parameter of one element, chosen by the element_id parameter, with its name,
 * display value, read-only flag, storage type and group label. An ArgumentException is thrown when
 * the id cannot be parsed or names no element. GetDisplayValue turns each stored value into a
 * string according to its storage type. Parameters that fail while being read are left out, not
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class GetElementParametersOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;
            string elementId = ParameterHelpers.GetString(parameters, "element_id");
            // The id is parsed as an int, so text that is empty, non-numeric or outside the 32-bit
            // range is rejected here.
            if (!int.TryParse(elementId, out int id))
                throw new ArgumentException("Invalid element_id");

            Element element = doc.GetElement(RevitCompat.MakeId(id));
            if (element == null)
                throw new ArgumentException("Element not found: " + elementId);

            var paramList = new List<object>();
            foreach (Parameter param in element.Parameters)
            {
                // A parameter whose definition, group or value lookup throws is dropped without
                // notice, so count can be lower than the element's parameter total.
                try
                {
                    paramList.Add(new
                    {
                        name = param.Definition.Name,
                        value = GetDisplayValue(param),
                        is_read_only = param.IsReadOnly,
                        storage_type = param.StorageType.ToString(),
                        // Route through LabelUtils with the GroupTypeId to expose the
                        // human-readable group name like "Appearance", "Data",
                        // "Identity Data". A parameter outside any group has an empty group
                        // id, which has no label: Revit shows it under "Other".
                        group = param.Definition.GetGroupTypeId() is ForgeTypeId g && !g.Empty() ? LabelUtils.GetLabelForGroup(g) : "Other",
                    });
                }
                catch { }
            }

            return new
            {
                element_id = elementId,
                category = element.Category?.Name ?? "Unknown",
                parameters = paramList,
                count = paramList.Count,
            };
        }

        private string GetDisplayValue(Parameter param)
        {
            switch (param.StorageType)
            {
                case Autodesk.Revit.DB.StorageType.String:
                    return param.AsString() ?? "";
                case Autodesk.Revit.DB.StorageType.Integer:
                    // Integer values are reported raw, so a yes/no parameter appears as "0" or
                    // "1".
                    return param.AsInteger().ToString();
                case Autodesk.Revit.DB.StorageType.Double:
                    // Doubles stay in Revit internal units and get four decimals with a dot
                    // separator in every locale. For example, 3.280839895 becomes "3.2808".
                    return param.AsDouble().ToString("F4", CultureInfo.InvariantCulture);
                case Autodesk.Revit.DB.StorageType.ElementId:
                    // An unset ElementId parameter still prints its id Value, for example "-1" for
                    // InvalidElementId.
                    return param.AsElementId().IdStr();
                default:
                    return "";
            }
        }
    }
}
