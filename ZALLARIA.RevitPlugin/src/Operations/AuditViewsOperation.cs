using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Enumerates views and reports the facts a documentation audit needs:
/// type, view template assigned, scale, discipline, detail level, and whether it
/// is actually on a sheet. Read-only.
/// </summary>
/// <remarks>
/// Params: none required; "view_type" (optional filter, e.g. "FloorPlan").
/// </remarks>
public class AuditViewsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        string? typeFilter = ParameterHelpers.GetString(parameters, "view_type");

        // on_sheet relies only on Viewport elements. Views shown on sheets by other element kinds
        // report false.
        var placed = new HashSet<ElementId>(
            new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Select(vp => vp.ViewId));

        // Templates are listed only by name against the views that use them, never as rows of
        // their own.
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && CanBePlaced(v))
            .Where(v => string.IsNullOrEmpty(typeFilter) || v.ViewType.ToString().Equals(typeFilter, StringComparison.OrdinalIgnoreCase))
            .Select(v =>
            {
                // Only assigned templates count — Revit's InvalidElementId is the
                // "no template" sentinel, not an error.
                var hasTemplate = v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId;
                string? templateName = null;
                // has_template can be true with a null name when the id doesn't resolve to a View.
                if (hasTemplate && doc.GetElement(v.ViewTemplateId) is View tpl)
                    templateName = tpl.Name;

                return new
                {
                    name = v.Name,
                    view_type = v.ViewType.ToString(),
                    id = RevitCompat.IdStr(v.Id),
                    scale = SafeScale(v),
                    detail = SafeStr(() => v.DetailLevel.ToString()),
                    discipline = SafeStr(() => v.Discipline.ToString()),
                    has_template = hasTemplate,
                    view_template = templateName,
                    on_sheet = placed.Contains(v.Id)
                };
            })
            .OrderBy(v => v.view_type).ThenBy(v => v.name)
            .ToList();

        return new
        {
            views,
            total = views.Count,
            templated = views.Count(v => v.has_template),
            unplaced = views.Count(v => !v.on_sheet)
        };
    }

    /// <summary>
    /// Reading scale or detail level can throw on some view types. Those report 0 or "N/A" so one
    /// view doesn't fail the whole audit.
    /// </summary>
    private static int SafeScale(View v) { try { return v.Scale; } catch { return 0; } }
    private static string SafeStr(Func<string> f) { try { return f(); } catch { return "N/A"; } }

    /// <summary>Excludes browsers, sheets and undefined/internal views.</summary>
    private static bool CanBePlaced(View v) => v.ViewType switch
    {
        ViewType.ProjectBrowser => false,
        ViewType.SystemBrowser => false,
        ViewType.Undefined => false,
        ViewType.Internal => false,
        ViewType.DrawingSheet => false,
        _ => true
    };
}
