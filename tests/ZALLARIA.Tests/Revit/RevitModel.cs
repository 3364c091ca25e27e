using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZALLARIA.RevitPlugin.Operations;

namespace ZALLARIA.Tests.Revit;

/// <summary>
/// A stand-in document opened from the template and made active, whose operations run through
/// OperationRouter as RequestDispatcher runs them: parameters as /execute's JSON body gives them,
/// the result as the server writes it.
/// </summary>
public sealed class RevitModel
{
    public Document Doc { get; }

    public RevitModel(string title = "Project1")
    {
        Host.Reset();
        Doc = Host.Open(title);
        Host.Activate(Doc);
    }

    public static JObject Run(string action, object? parameters = null)
    {
        var args = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(parameters ?? new { }))!;
        return JObject.Parse(JsonConvert.SerializeObject(OperationRouter.Route(action).Execute(Host.UI, args)));
    }
}
