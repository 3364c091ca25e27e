/*
 * Applies a batch of parameter writes, each naming an element id, parameter name, value and unit,
 * and reports how many succeeded along with a per-item error list. All updates run inside one
 * shared transaction. A bad id, missing element, unknown or read-only parameter, unparsable value
 * or thrown exception is recorded and skipped, and the transaction is still committed, so the
 * successful writes persist. Values are parsed according to the parameter's storage type, and
 * doubles go through a unit conversion to Revit's internal feet.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class UpdateParametersOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var updates = ParameterHelpers.GetUpdates(parameters, "updates");
        
        int successCount = 0;
        var errors = new List<object>();

        using (var transaction = new Transaction(doc, "ZALLARIA: Update Parameters"))
        {
            transaction.Start();
            foreach (var up in updates)
            {
                try
                {
                    // Only whole-number ids parse; a value such as "12.5" or an empty string is
                    // reported as an invalid format.
                    if (!int.TryParse(up.ElementId, out int id))
                    {
                        errors.Add(new { element_id = up.ElementId, error = "Invalid element ID format" });
                        continue;
                    }

                    Element elem = doc.GetElement(RevitCompat.MakeId(id));
                    if (elem == null)
                    {
                        errors.Add(new { element_id = up.ElementId, error = "Element not found in model" });
                        continue;
                    }

                    Parameter param = elem.LookupParameter(up.ParameterName);
                    if (param == null)
                    {
                        errors.Add(new { element_id = up.ElementId, error = $"Parameter '{up.ParameterName}' not found on this element" });
                        continue;
                    }

                    if (param.IsReadOnly)
                    {
                        errors.Add(new { element_id = up.ElementId, error = $"Parameter '{up.ParameterName}' is read-only (calculated by Revit)" });
                        continue;
                    }

                    bool success = SetParameterValue(param, up.Value!, up.Unit!);
                    if (success) successCount++;
                    else errors.Add(new { element_id = up.ElementId, error = $"Failed to set value — type mismatch" });
                }
                catch (Exception ex)
                {
                    errors.Add(new { element_id = up.ElementId, error = ex.Message });
                }
            }
            transaction.Commit();
        }

        return new
        {
            updated = successCount,
            failed = errors.Count,
            errors
        };
    }

    private bool SetParameterValue(Parameter param, string value, string unit)
    {
        switch (param.StorageType)
        {
            case StorageType.String:
                param.Set(value);
                return true;

            case StorageType.Integer:
                if (int.TryParse(value, out int intVal))
                {
                    param.Set(intVal);
                    return true;
                }
                return false;

            case StorageType.Double:
                // The literal "mm" is stripped before parsing, and the number is then scaled by
                // the unit argument. So "3000mm" with unit "mm" stores about 9.843 ft, while the
                // same text with an empty unit stores 3000 as-is. Invariant culture makes a comma
                // a thousands separator, so "1,500" parses as 1500.
                if (double.TryParse(value.Replace("mm", "").Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleVal))
                {
                    param.Set(ConvertToInternalUnits(doubleVal, unit));
                    return true;
                }
                return false;

            // The integer is wrapped as an element id and set directly, without looking up whether
            // such an element exists.
            case StorageType.ElementId:
                if (int.TryParse(value, out int idVal))
                {
                    param.Set(RevitCompat.MakeId(idVal));
                    return true;
                }
                return false;

            default:
                return false;
        }
    }

    private double ConvertToInternalUnits(double value, string unit)
    {
        // An empty unit means the value is taken as already internal, and unrecognised units such
        // as "kg" also pass through unchanged.
        if (string.IsNullOrEmpty(unit)) return value;

        // Revit Internal Units: Length = Feet, Area = Square Feet, Volume = Cubic Feet
        switch (unit.ToLower())
        {
            case "mm": return value / 304.8;
            case "m":  return value / 0.3048;
            case "cm": return value / 30.48;
            case "ft": return value;
            case "in": return value / 12.0;
            case "m2": return value / 0.0929;
            default: return value;
        }
    }
}
