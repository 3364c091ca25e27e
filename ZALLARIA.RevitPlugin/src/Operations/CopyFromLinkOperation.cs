/*
 * Copies elements chosen in a linked document into the active document, and only previews by
 * default. The link comes from the "link" parameter, ElementSelector picks elements inside the
 * link document from the same parameters, and the selection size is checked before anything is
 * written. Only with commit:true does a transaction copy the elements, placed by the link
 * instance's total transform so they land where the link shows them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// Copy-monitor: pull elements from a linked model into the host. Reuses the shared ElementSelector for the link-side scope.
public class CopyFromLinkOperation : IRevitOperation
{
    public object Execute(UIApplication app, Dictionary<string, object> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        bool commit = ParameterHelpers.GetBool(parameters, "commit");
        int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
        const int safetyLimit = 500;
        var textHint = ParameterHelpers.GetString(parameters, "link");
        var link = LinkUtil.Resolve(doc, textHint);
        if (link == null) return new { error = "No Revit link found.", available_links = LinkUtil.LoadedLinkNames(doc) };
        var linkDoc = link.GetLinkDocument();
        if (linkDoc == null) return new { error = $"Link '{link.Name}' is not loaded." };

        var sel = ElementSelector.Select(linkDoc, parameters);
        // Selector errors are returned as they are, before any count check.
        if (sel.Error != null) return sel.Error;
        var linkIds = sel.Matched.Select(e => e.Id).ToList();
        if (linkIds.Count == 0) return new { error = "No elements selected in the link to copy." };
        // More than 500 matches are refused unless allow_large is true; exactly 500 passes, and
        // the refusal still reports the match count.
        if (linkIds.Count > safetyLimit && !ParameterHelpers.GetBool(parameters, "allow_large"))
            return new { error = $"Refusing to copy {linkIds.Count} elements (over the {safetyLimit} safety limit). Pass allow_large:true.", matched = linkIds.Count };

        if (!commit)
        {
            // The preview serializes at most max_results elements (default 500) from the link
            // document but reports the full match count.
            return new Dictionary<string, object?>
            {
                ["mode"] = "preview", ["link"] = link.Name, ["matched"] = linkIds.Count,
                ["sample"] = sel.Matched.Take(maxResults).Select(e => ElementUtil.Serialize(e, linkDoc)).ToList(),
                ["note"] = $"Preview only — would copy {linkIds.Count} element(s) from '{link.Name}' into the host. Re-call with commit:true.",
            };
        }

        ICollection<ElementId> copied;
        using (var tx = new Transaction(doc, "ZALLARIA: copy from link"))
        {
            tx.Start();
            // CopyElements(source doc, ids, destination doc, transform, options). The duplicate-type-names handler governs what happens when a copied type's name collides with an existing type in the host.
            var opts = new CopyPasteOptions();
            // When a copied type's name collides with a host type, the host's existing type is
            // used.
            opts.SetDuplicateTypeNamesHandler(new UseDestinationTypes());
            // Passing the link's total transform keeps the copies in the same position relative to
            // the host that they have in the linked view.
            copied = ElementTransformUtils.CopyElements(linkDoc, linkIds, doc, link.GetTotalTransform(), opts);
            doc.Regenerate();
            tx.Commit();
        }
        // copied counts every new id, while copied_ids is capped at max_results.
        return new Dictionary<string, object?>
        {
            ["mode"] = "committed", ["link"] = link.Name, ["copied"] = copied.Count,
            ["copied_ids"] = copied.Select(id => id.IdStr()).Take(maxResults).ToList(),
        };
    }

    /// <summary>
    /// A handler given to CopyPasteOptions that answers every duplicate-type-name case the same
    /// way.
    /// </summary>
    private class UseDestinationTypes : IDuplicateTypeNamesHandler
    {
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args) => DuplicateTypeAction.UseDestinationTypes;
    }
}
