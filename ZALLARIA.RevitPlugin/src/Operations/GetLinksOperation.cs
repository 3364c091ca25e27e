/*
 * Reports the Revit links of the active document at two levels: link types and their placed
 * instances, each sorted by name, plus summary counts. A type's loaded state comes from
 * RevitLinkType.IsLoaded, while an instance counts as loaded when it exposes a linked document.
 * GetPath supplies each type's file path as a user-visible string.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class GetLinksOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument!.Document;
        
        var linkTypes = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkType))
            .Cast<RevitLinkType>()
            .Select(lt => new {
                name = lt.Name,
                id = RevitCompat.IdStr(lt.Id),
                is_loaded = RevitLinkType.IsLoaded(doc, lt.Id),
                path = GetPath(lt)
            })
            .OrderBy(l => l.name)
            .ToList();

        var instances = new FilteredElementCollector(doc)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Select(li => new {
                name = li.Name,
                id = RevitCompat.IdStr(li.Id),
                pinned = li.Pinned,
                type_name = doc.GetElement(li.GetTypeId())?.Name ?? "",
                is_loaded = li.GetLinkDocument() != null
            })
            .OrderBy(l => l.name)
            .ToList();

        // The stats are computed from the lists already built, so the counts always agree with the
        // entries returned.
        return new {
            link_types = linkTypes,
            link_instances = instances,
            stats = new {
                total_types = linkTypes.Count,
                loaded_types = linkTypes.Count(l => l.is_loaded),
                unloaded_types = linkTypes.Count(l => !l.is_loaded),
                total_instances = instances.Count,
                unpinned_instances = instances.Count(i => !i.pinned)
            }
        };
    }

    /// <summary>
    /// Returns "" when there is no external file reference or when resolving or converting the path
    /// throws, so one broken link cannot fail the whole listing.
    /// </summary>
    private static string GetPath(RevitLinkType lt)
    {
        try
        {
            var extRef = lt.GetExternalFileReference();
            if (extRef == null) return "";

            var modelPath = extRef.GetAbsolutePath();
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
        }
        catch { return ""; }
    }
}
