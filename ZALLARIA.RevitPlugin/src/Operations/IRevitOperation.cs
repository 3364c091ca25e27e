/*
 * Defines the contract for operations run against a Revit application with named parameters.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace ZALLARIA.RevitPlugin.Operations
{
    public interface IRevitOperation
    {
        object Execute(UIApplication app, Dictionary<string, object> parameters);
    }
}
