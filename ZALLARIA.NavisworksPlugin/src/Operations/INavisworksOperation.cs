/*
 * Contract each command implements: takes the document and named parameters, returns a result
 * object.
 */
namespace ZALLARIA.NavisworksPlugin.Operations
{
    using System.Collections.Generic;
    using Autodesk.Navisworks.Api;

    public interface INavisworksOperation
    {
        object Execute(Document doc, Dictionary<string, object> parameters);
    }
}
