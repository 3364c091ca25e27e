/*
 * Four Revit operations that create, duplicate, apply templates to and adjust views, each reading
 * a parameter dictionary and returning either an anonymous error object or a result dictionary.
 * Every operation defaults commit to false, and without commit:true it only resolves its inputs
 * and reports what would change. With commit, each opens a single Transaction for the whole batch.
 * Duplication, template application and property setting catch exceptions per view and list them
 * under "skipped", so the other views still go through. ResolveTargetViews is shared so that
 * template application and property setting select views the same way.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

public class CreateViewOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        // Both the default and the null fallback lowercase to "floorplan", and the switch also
        // accepts the aliases "plan", "rcp" and "3d".
        string viewType = (ParameterHelpers.GetString(parameters, "view_type", "FloorPlan") ?? "FloorPlan").ToLowerInvariant();
        string? levelName = ParameterHelpers.GetString(parameters, "level");
        string? viewName = ParameterHelpers.GetString(parameters, "name");

        ViewFamily family = viewType switch
        {
            "floorplan" or "plan" => ViewFamily.FloorPlan,
            "ceilingplan" or "rcp" => ViewFamily.CeilingPlan,
            "threed" or "3d" => ViewFamily.ThreeDimensional,
            "drafting" => ViewFamily.Drafting,
            "section" => ViewFamily.Section,
            _ => ViewFamily.Invalid,
        };
        // ViewFamily.Invalid marks unmatched text, so for example "elevation" is rejected before
        // any document lookup.
        if (family == ViewFamily.Invalid) return new { Error = $"Unsupported view_type '{viewType}'. Supported: FloorPlan, CeilingPlan, ThreeD, Drafting, Section." };

        var vft = OperationHelpers.ResolveViewFamilyType(doc, family);
        if (vft == null) return new { Error = $"No view family type available for {family}." };

        Level? level = null;
        // Only plan families need a level, so 3D, drafting and section views ignore the level
        // parameter.
        if (family == ViewFamily.FloorPlan || family == ViewFamily.CeilingPlan)
        {
            level = OperationHelpers.ResolveLevel(doc, levelName);
            if (level == null) return new { Error = "A 'level' is required to create a plan view.", Hint = "Call revit_get_levels for exact names." };
        }

        // Preview returns before any transaction and never computes section bounds. A section
        // preview can therefore succeed while the committed call fails with the bounds error.
        if (!commit)
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview",
                ["view_type"] = viewType,
                ["level"] = level?.Name,
                ["name"] = viewName,
                ["note"] = $"Preview only — would create a {viewType} view. Re-call with commit:true.",
            };

        View view;
        using (var t = new Transaction(doc, "ZALLARIA: create view"))
        {
            t.Start();
            if (family == ViewFamily.ThreeDimensional)
                view = View3D.CreateIsometric(doc, vft.Id);
            else if (family == ViewFamily.Drafting)
                view = ViewDrafting.Create(doc, vft.Id);
            else if (family == ViewFamily.Section)
            {
                // Any direction other than "ew" is treated as north-south inside BuildSectionBox.
                string direction = (ParameterHelpers.GetString(parameters, "direction", "ns") ?? "ns").ToLowerInvariant();
                var box = BuildSectionBox(doc, direction);
                if (box == null)
                {
                    // The transaction has already started, so it is rolled back before the error
                    // is returned, leaving the document unchanged.
                    t.RollBack();
                    return new { Error = "Could not compute model bounds for the section." };
                }
                view = ViewSection.CreateSection(doc, vft.Id, box);
            }
            else
                view = ViewPlan.Create(doc, vft.Id, level!.Id);
            if (!string.IsNullOrEmpty(viewName))
            {
                // If the rename throws, the view keeps its Revit-assigned name. The returned
                // "name" reads view.Name, so it shows the name actually in use.
                try { view.Name = viewName; } catch { /* name may already exist; keep default */ }
            }
            t.Commit();
        }
        return new Dictionary<string, object>
        {
            ["mode"] = "committed",
            ["element_id"] = RevitCompat.IdStr(view.Id),
            ["name"] = view.Name,
            ["view_type"] = viewType,
        };
    }

    /// <summary>
    /// A simple, usable cut box spanning the model bounds around their center.
    /// NS cut looks along the ±Y axis at the model; EW looks along ±X. Far enough to capture everything.
    /// </summary>
    private static BoundingBoxXYZ? BuildSectionBox(Document doc, string direction)
    {
        // Returns null when ComputeModelBounds gives none, and CreateViewOperation turns that into
        // its bounds error.
        var bounds = SetSectionBoxOperation.ComputeModelBounds(doc);
        if (bounds == null) return null;
        var (min, max) = bounds;
        // The box is centered on the midpoint of the model bounds; width, height and depth are
        // half-extents measured from that point.
        var center = (min + max) * 0.5;

        XYZ viewDir, xAxis;
        double width;
        double height = (max.Z - min.Z) * 0.5; // vertical half-extent
        double depth;
        // For "ew" the local X axis runs along world +Y and local Z along world +X. Otherwise
        // local X runs along +X and local Z along -Y. Either way BasisX × BasisY = BasisZ, so the
        // frame stays right-handed, and width and depth always match the axes they size.
        if (direction == "ew")
        {
            viewDir = XYZ.BasisY;
            xAxis = new XYZ(1, 0, 0);
            width = (max.Y - min.Y) * 0.5;
            depth = (max.X - min.X) * 0.5;
        }
        else
        {
            viewDir = XYZ.BasisX;
            xAxis = new XYZ(0, -1, 0);
            width = (max.X - min.X) * 0.5;
            depth = (max.Y - min.Y) * 0.5;
        }

        var transform = Transform.Identity;
        transform.Origin = center;
        transform.BasisX = viewDir;
        transform.BasisY = XYZ.BasisZ;             // vertical
        transform.BasisZ = xAxis;

        double pad = Units.LengthToInternal(1000.0, "mm"); // 1 m beyond the model so nothing is clipped
        // Min and Max are in the transform's local frame and symmetric about the center. For
        // example, a north-south cut of a model spanning 0..40 in X, 0..20 in Y and 0..10 in Z
        // gives center (20,10,5), width 20, height 5 and depth 10, so Min is (-20-pad, -5-pad,
        // -10-pad).
        return new BoundingBoxXYZ
        {
            Transform = transform,
            Min = new XYZ(-width - pad, -height - pad, -depth - pad),
            Max = new XYZ(width + pad, height + pad, depth + pad),
        };
    }
}

public class DuplicateViewsOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        string option = (ParameterHelpers.GetString(parameters, "option", "plain") ?? "plain").ToLowerInvariant();
        // Any option text other than "with_detailing" or "as_dependent", including misspellings,
        // falls back to a plain duplicate.
        ViewDuplicateOption dupOption = option == "with_detailing" ? ViewDuplicateOption.WithDetailing :
                                      option == "as_dependent" ? ViewDuplicateOption.AsDependent :
                                      ViewDuplicateOption.Duplicate;

        var names = ParameterHelpers.GetStringList(parameters, "views");
        // Names that do not resolve are dropped without being reported, so "matched" counts only
        // the views that were found.
        var views = names.Select(v => OperationHelpers.ResolveView(doc, v, allowTemplates: false)).Where(v => v != null).ToList();
        if (views.Count == 0) return new { Error = "Provide 'views' (names or ids) to duplicate." };

        var created = new List<object>();
        var skipped = new List<object>();
        if (commit)
        {
            // One transaction covers all duplicates. Because each view's exception is caught, one
            // failure does not stop the others.
            using var t = new Transaction(doc, "ZALLARIA: duplicate views");
            t.Start();
            foreach (var v in views)
            {
                try
                {
                    if (!v!.CanViewBeDuplicated(dupOption)) { skipped.Add(new { View = v.Name, Reason = "cannot be duplicated with this option" }); continue; }
                    var id = v.Duplicate(dupOption);
                    // If the new id does not resolve to a View, the entry is still recorded with a
                    // null Name.
                    var nv = doc.GetElement(id) as View;
                    created.Add(new { Original = v.Name, ElementId = RevitCompat.IdStr(id), Name = nv?.Name });
                }
                catch (Exception ex) { skipped.Add(new { View = v!.Name, Reason = ex.Message }); }
            }
            t.Commit();
        }

        // In preview, "affected" equals the matched count without checking CanViewBeDuplicated, so
        // it can exceed what a commit actually creates.
        var result = new Dictionary<string, object>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["option"] = option,
            ["matched"] = views.Count,
            ["affected"] = commit ? created.Count : views.Count,
        };
        if (commit) result["created"] = created;
        if (skipped.Count > 0) result["skipped"] = skipped;
        if (!commit) result["note"] = $"Preview only — would duplicate {views.Count} view(s). Re-call with commit:true.";
        return result;
    }
}

public class ApplyViewTemplateOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        // max_results limits only the "sample" and "skipped" lists, not how many views are
        // changed.
        int max = ParameterHelpers.GetInt(parameters, "max_results", 500);

        string? templateName = ParameterHelpers.GetString(parameters, "template");
        // An exact case-insensitive name match is tried first, then the first template whose name
        // contains the text. A null or empty template name matches the first template the
        // collector returns, because every name contains "".
        var template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, templateName, StringComparison.OrdinalIgnoreCase))
            ?? new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && v.Name.IndexOf(templateName ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        // On failure, the response lists all template names sorted alphabetically.
        if (template == null)
            return new { Error = $"View template '{templateName}' not found.", Available = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).Select(v => v.Name).OrderBy(n => n).ToList() };

        var targetViews = ResolveTargetViews(doc, parameters);
        // Views that already use this template are excluded, so a repeated call reports zero
        // matched.
        targetViews = targetViews.Where(v => !v.IsTemplate && v.ViewTemplateId != template.Id).ToList();

        int changed = 0;
        var skipped = new List<object>();
        // No transaction is opened when no view needs changing.
        if (commit && targetViews.Count > 0)
        {
            using var t = new Transaction(doc, "ZALLARIA: apply view template");
            t.Start();
            foreach (var view in targetViews)
            {
                try { view.ViewTemplateId = template.Id; changed++; }
                catch (Exception ex) { skipped.Add(new { View = view.Name, Reason = ex.Message }); }
            }
            t.Commit();
        }

        var result = new Dictionary<string, object>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["template"] = template.Name,
            ["matched"] = targetViews.Count,
            ["affected"] = commit ? changed : targetViews.Count,
            ["sample"] = targetViews.Take(max).Select(v => v.Name).ToList(),
        };
        if (skipped.Count > 0) result["skipped"] = skipped.Take(max).ToList();
        if (!commit) result["note"] = $"Preview only — would apply '{template.Name}' to {targetViews.Count} view(s). Re-call with commit:true.";
        return result;
    }

    internal static List<View> ResolveTargetViews(Document doc, Dictionary<string, object> parameters)
    {
        var names = ParameterHelpers.GetStringList(parameters, "views");
        // Explicit names take precedence. If names are given but none resolve, the result is empty
        // and the view_type filter is not used.
        if (names.Count > 0)
            return names.Select(v => OperationHelpers.ResolveView(doc, v, allowTemplates: false)).Where(v => v != null).ToList()!;

        string? viewType = ParameterHelpers.GetString(parameters, "view_type");
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        // The text is compared with the ViewType enum name, such as "FloorPlan" or "ThreeD", not
        // with the aliases CreateViewOperation accepts, so "3d" matches nothing.
        if (!string.IsNullOrEmpty(viewType)) views = views.Where(v => string.Equals(v.ViewType.ToString(), viewType, StringComparison.OrdinalIgnoreCase)).ToList();
        return views;
    }
}

public class SetViewPropertiesOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
        int max = ParameterHelpers.GetInt(parameters, "max_results", 500);

        var views = ApplyViewTemplateOperation.ResolveTargetViews(doc, parameters);
        // An empty list here can come either from unresolved names or from a view_type that
        // matches no views.
        if (views.Count == 0) return new { Error = "Provide 'views' (names or ids) or a 'view_type' filter." };

        bool hasScale = parameters.ContainsKey("scale");
        // A scale of zero or less, or a missing key, leaves the scale untouched.
        int scale = ParameterHelpers.GetInt(parameters, "scale", 0);
        string? detailLevel = ParameterHelpers.GetString(parameters, "detail_level");
        ViewDetailLevel? dl = null;
        if (!string.IsNullOrEmpty(detailLevel))
        {
            // Unrecognized detail-level text maps to null and is silently ignored.
            dl = detailLevel.ToLowerInvariant() switch
            {
                "coarse" => ViewDetailLevel.Coarse,
                "medium" => ViewDetailLevel.Medium,
                "fine" => ViewDetailLevel.Fine,
                _ => null,
            };
        }

        int changed = 0;
        var skipped = new List<object>();
        if (commit)
        {
            using var t = new Transaction(doc, "ZALLARIA: set view properties");
            t.Start();
            foreach (var view in views)
            {
                try
                {
                    bool did = false;
                    if (hasScale && scale > 0) { view.Scale = scale; did = true; }
                    if (dl.HasValue) { view.DetailLevel = dl.Value; did = true; }
                    // A view counts as changed only if at least one setter ran. A commit with
                    // neither scale nor detail level runs an empty transaction and reports zero
                    // affected.
                    if (did) changed++;
                }
                catch (Exception ex) { skipped.Add(new { View = view.Name, Reason = ex.Message }); }
            }
            t.Commit();
        }

        var result = new Dictionary<string, object>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["matched"] = views.Count,
            ["affected"] = commit ? changed : views.Count,
            ["sample"] = views.Take(max).Select(v => v.Name).ToList(),
        };
        if (skipped.Count > 0) result["skipped"] = skipped.Take(max).ToList();
        if (!commit) result["note"] = $"Preview only — would update {views.Count} view(s). Re-call with commit:true.";
        return result;
    }
}
