/*
 * Duplicates an existing element type under a new name and can set parameters on the copy,
 * defaulting to a preview. The source type is looked up by id first and by category plus name
 * second. The duplicate and all parameter writes share one transaction. Parameters that fail are
 * reported as skipped and do not abort the operation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Duplicate an element TYPE (window type, wall type, door type, …) under a new
/// name and optionally set parameters on the duplicate.
/// </summary>
public class DuplicateTypeOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        string? newName = ParameterHelpers.GetString(parameters, "new_name");
        // new_name is required even for a preview, because the preview reports it.
        if (string.IsNullOrEmpty(newName)) return new { error = "new_name is required." };

        // Resolve the source type: by id, or by category + type name.
        ElementType? source = null;
        string? typeId = ParameterHelpers.GetString(parameters, "type_id");
        // An id that resolves to a non-type element yields null through the cast, so the lookup
        // falls through to the name-based search.
        if (!string.IsNullOrEmpty(typeId)) source = doc.GetElement(OperationHelpers.ParseId(typeId)) as ElementType;
        if (source == null)
        {
            string? typeName = ParameterHelpers.GetString(parameters, "type_name");
            string? category = ParameterHelpers.GetString(parameters, "category");
            // The name lookup runs only when type_name is given. The category may be null and is
            // passed on as is.
            if (!string.IsNullOrEmpty(typeName)) source = OperationHelpers.ResolveType(doc, category, typeName);
        }
        if (source == null) return new { error = "Could not resolve the source type. Provide type_id, or category + type_name." };

        // set_parameters is parsed before the preview check so the preview can echo each name,
        // value and unit.
        var setParams = ParameterHelpers.GetFilters(parameters, "set_parameters");

        if (!commit)
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview",
                ["source_type"] = source.Name,
                ["new_name"] = newName,
                ["set_parameters"] = setParams.Select(p => new { name = ParameterHelpers.GetString(p, "name"), value = ParameterHelpers.GetString(p, "value"), unit = ParameterHelpers.GetString(p, "unit") }).ToList(),
                ["note"] = $"Preview only — would duplicate '{source.Name}' as '{newName}'. Re-call with commit:true."
            };

        var set = new List<object>();
        var skipped = new List<object>();
        ElementType dup;
        using (var t = new Transaction(doc, "ZALLARIA: duplicate type"))
        {
            t.Start();
            // A failed Duplicate rolls back the just-started transaction and returns, so nothing
            // is left half-created.
            try { dup = source.Duplicate(newName); }
            catch (Exception ex) { t.RollBack(); return new { error = "Duplicate failed (name may already exist): " + ex.Message }; }

            foreach (var p in setParams)
            {
                string? pName = ParameterHelpers.GetString(p, "name");
                // Each parameter is resolved on the new duplicate, not on the source. Each failure
                // is recorded with its reason, and the transaction still commits the duplicate and
                // whatever did get set.
                var res = ParameterResolver.Resolve(dup, doc, pName);
                string? err = res.Found
                    ? res.TrySet(ParameterHelpers.GetString(p, "value"), ParameterHelpers.GetString(p, "unit"))
                    : "parameter not found";
                if (err == null) set.Add(pName!);
                else skipped.Add(new { name = pName, reason = err });
            }
            t.Commit();
        }

        var result = new Dictionary<string, object?>
        {
            ["mode"] = "committed",
            ["element_id"] = RevitCompat.IdStr(dup.Id)
        };
        // The name is read back from the committed duplicate rather than echoing the request.
        result["new_name"] = dup.Name;
        result["parameters_set"] = set;
        // The skipped key is present only when at least one parameter failed.
        if (skipped.Count > 0) result["skipped"] = skipped;
        return result;
    }
}
