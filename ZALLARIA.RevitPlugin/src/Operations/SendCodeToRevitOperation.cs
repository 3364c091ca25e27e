/*
 * Compiles and runs a C# script taken from the parameters inside the running Revit process,
 * reporting the outcome as an anonymous object with a success flag. A RevitScriptGlobals instance
 * exposes the active application, UI document and document to the script as bare names.
 * Compilation errors return joined diagnostics plus usage hints; other exceptions return their
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Executes a C# snippet against the live Revit instance.
    /// </summary>
    public class SendCodeToRevitOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var code = ParameterHelpers.GetString(parameters, "code");
            // Null, empty or whitespace-only code is rejected before compiling.
            if (string.IsNullOrWhiteSpace(code))
                return new { success = false, error = "No code provided." };

            // With no open document, UIDoc is null and so is Doc, so scripts must handle a null
            // Doc.
            var globals = new RevitScriptGlobals
            {
                UIApp = app,
                UIDoc = app.ActiveUIDocument,
                Doc = app.ActiveUIDocument?.Document
            };

            var options = ScriptOptions.Default
                .AddImports("System", "System.Linq", "System.Collections.Generic",
                            "Autodesk.Revit.DB", "Autodesk.Revit.DB.Architecture",
                            "Autodesk.Revit.DB.Structure", "Autodesk.Revit.UI")
                .AddReferences(typeof(UIApplication).Assembly, typeof(Autodesk.Revit.DB.Document).Assembly,
                               typeof(Enumerable).Assembly);

            try
            {
                // Blocks on the asynchronous evaluation so the script finishes within this call;
                // the globals type defines which names are in scope.
                var result = CSharpScript.EvaluateAsync<object>(code, options, globals, typeof(RevitScriptGlobals))
                    .GetAwaiter().GetResult();
                // A non-null result is returned as a JSON string; a null one, such as from a
                // script with no return, gets a fixed message.
                return new { success = true, result = result != null ? JsonConvert.SerializeObject(result) : "Script executed (no return value)." };
            }
            catch (CompilationErrorException ex)
            {
                return new
                {
                    success = false,
                    error = "Compilation error: " + string.Join("; ", ex.Diagnostics.Select(d => d.ToString())),
                    usage = "These variables are already in scope: Doc (Document, may be null), UIDoc (UIDocument), UIApp (UIApplication). Already imported: System, System.Linq, System.Collections.Generic, Autodesk.Revit.DB, Autodesk.Revit.DB.Architecture, Autodesk.Revit.DB.Structure, Autodesk.Revit.UI. Write top-level statements and 'return <value>;' — do not use Application or a Main wrapper."
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = ex.Message };
            }
        }
    }

    /// <summary>Globals a snippet sees: the running application, its active UI document and document.</summary>
    public class RevitScriptGlobals
    {
        public UIApplication UIApp { get; set; }
        public UIDocument UIDoc { get; set; }
        public Autodesk.Revit.DB.Document Doc { get; set; }
    }
}
