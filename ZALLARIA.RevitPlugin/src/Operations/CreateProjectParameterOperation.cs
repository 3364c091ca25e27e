/*
 * Adds a project parameter bound to one or more categories, or, when commit is false, only
 * describes what it would add. Category names are mapped to built-in categories and kept only when
 * the document says they accept bound parameters; names that do not map are dropped silently. On
 * commit, the definition is created or reused in a "ZALLARIA" group inside a fixed temporary
 * shared-parameter file. The application's shared-parameter path points at that file for the
 * duration, the binding is written in one transaction, and the finally block then puts the path
 * back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Add a project parameter bound to categories.
///
/// PREVIEW-FIRST (deliberate non-destructive guard): only writes the model when
/// "commit" is true. The shared-parameter DEFINITION is created in a temporary
/// shared-parameter file; the previous shared parameter file path is restored
/// afterward.
/// </summary>
/// <remarks>
/// Params: name (required), categories (string[] or single "category"),
///         type ("text"|"number"|"integer"|"length"|"yesno"|"area"; default text),
///         instance (default true = instance parameter, false = type parameter),
///         commit (bool; default false → preview).
/// </remarks>
public class CreateProjectParameterOperation : IRevitOperation
{
    public object Execute(UIApplication uiapp, Dictionary<string, object> parameters)
    {
        var app = uiapp.Application;
        var doc = uiapp.ActiveUIDocument.Document;
        var commit = ParameterHelpers.GetBool(parameters, "commit", false);

        string? name = ParameterHelpers.GetString(parameters, "name");
        // Lowercasing lets "Length" or "YESNO" match MapSpec; any other value, such as "date",
        // falls through to text while the response still reports "date".
        string type = (ParameterHelpers.GetString(parameters, "type", "text") ?? "text").ToLowerInvariant();
        bool instance = ParameterHelpers.GetBool(parameters, "instance", true);
        if (string.IsNullOrEmpty(name))
            return new { error = "Parameter 'name' is required." };

        // The plural list wins, and the single "category" key is read only when that list comes
        // back empty.
        var catNames = ParameterHelpers.GetStringList(parameters, "categories");
        if (catNames.Count == 0)
        {
            string? one = ParameterHelpers.GetString(parameters, "category");
            if (!string.IsNullOrEmpty(one)) catNames.Add(one!);
        }
        if (catNames.Count == 0)
            return new { error = "At least one 'category' (or 'categories') is required." };

        var catSet = app.Create.NewCategorySet();
        var resolved = new List<string>();
        foreach (var cn in catNames)
        {
            var bic = CategoryMapper.Map(cn);
            // Unknown names are skipped, and resolved records only the input names that produced
            // an accepted category, so the reported count can be lower than the number of names
            // sent.
            if (bic == BuiltInCategory.INVALID) continue;
            var category = Category.GetCategory(doc, bic);
            if (category != null && category.AllowsBoundParameters) { catSet.Insert(category); resolved.Add(cn); }
        }
        if (catSet.IsEmpty)
            return new
            {
                error = "None of the categories accept project parameters.",
                available = CategoryMapper.KnownNames().ToList()
            };

        if (!commit)
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview", ["name"] = name, ["type"] = type,
                ["binding"] = instance ? "instance" : "type", ["categories"] = resolved,
                ["note"] = $"Preview only — would add {(instance ? "instance" : "type")} parameter '{name}' ({type}) to {resolved.Count} category(ies). Re-call with commit:true."
            };

        // ---- commit: shared param def in a TEMP file, restored afterward ----
        string? originalFile = app.SharedParametersFilename;
        try
        {
            string tempFile = Path.Combine(Path.GetTempPath(), "ZALLARIA_SharedParams.txt");
            // The same file name is reused across calls, so the "ZALLARIA" group and earlier
            // definitions persist between runs; the empty file is created only the first time.
            if (!File.Exists(tempFile)) using (File.Create(tempFile)) { }
            app.SharedParametersFilename = tempFile;

            var defFile = app.OpenSharedParameterFile();
            if (defFile == null)
                return new { error = "Could not open/create the shared parameter file." };

            var group = defFile.Groups["ZALLARIA"] ?? defFile.Groups.Create("ZALLARIA");

            // Honor the requested type via ForgeTypeId spec (Revit 2022+ ExternalDefinitionCreationOptions).
            ExternalDefinition? extDef = group.Definitions[name!] as ExternalDefinition;
            // A definition already in the group under this name is reused as-is, so its spec type
            // stays whatever it was first created with, even if the requested type now differs.
            if (extDef == null)
            {
                var opts = new ExternalDefinitionCreationOptions(name!, MapSpec(type));
                extDef = group.Definitions.Create(opts) as ExternalDefinition;
            }
            if (extDef == null)
                return new { error = "Could not create the parameter definition." };

            Binding binding = instance
                ? app.Create.NewInstanceBinding(catSet)
                : app.Create.NewTypeBinding(catSet);

            bool success;
            using (var trans = new Transaction(doc, "ZALLARIA: add project parameter"))
            {
                trans.Start();
                // Contains checks for an existing binding of this definition. ReInsert replaces
                // that binding with the new category set and kind, while Insert adds a fresh one,
                // and either reports false when Revit does not accept it.
                success = doc.ParameterBindings.Contains(extDef)
                    ? doc.ParameterBindings.ReInsert(extDef, binding, GroupArg())
                    : doc.ParameterBindings.Insert(extDef, binding, GroupArg());
                trans.Commit();
            }

            return new Dictionary<string, object?>
            {
                ["mode"] = "committed", ["name"] = name, ["type"] = type,
                ["binding"] = instance ? "instance" : "type",
                ["categories"] = resolved, ["success"] = success
            };
        }
        catch (Exception ex)
        {
            return new { error = $"Failed to add project parameter: {ex.Message}" };
        }
        finally
        {
            // When no shared-parameter file was set before the call, nothing is restored and the
            // temporary path stays in place.
            try { if (!string.IsNullOrEmpty(originalFile)) app.SharedParametersFilename = originalFile; }
            catch { /* restoring the original path is best-effort */ }
        }
    }

    // Parameter group for the binding (Revit 2024+ ForgeTypeId groups).
    private static ForgeTypeId GroupArg() => GroupTypeId.Data;

    private static ForgeTypeId MapSpec(string type) => type switch
    {
        "yesno"   => SpecTypeId.Boolean.YesNo,
        "integer" => SpecTypeId.Int.Integer,
        "number"  => SpecTypeId.Number,
        "length"  => SpecTypeId.Length,
        "area"    => SpecTypeId.Area,
        _         => SpecTypeId.String.Text
    };
}
