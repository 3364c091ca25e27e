/*
 * Tags elements of one category in the active view. Rooms get room tags at their location point,
 * and all other categories get independent tags at an anchor point. By default, elements that
 * TaggedElementIds finds already tagged in the view are left out. Committed tagging runs in one
 * transaction in which each element's failure is caught and recorded as skipped, so the rest still
 * get tags.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations;

/// <summary>
/// Tags elements with independent tags in the active view.
/// </summary>
public class TagElementsOperation : IRevitOperation
{
    public object Execute(Autodesk.Revit.UI.UIApplication app,
        Dictionary<string, object?> parameters)
    {
        var doc = app.ActiveUIDocument.Document;
        var view = doc.ActiveView;

        var commit = ParameterHelpers.GetBool(parameters, "commit");
        var addLeader = ParameterHelpers.GetBool(parameters, "add_leader");
        // Unlike the other flags, only_untagged defaults to true, so repeated calls do not add
        // duplicate tags unless asked to.
        var onlyUntagged = ParameterHelpers.GetBool(parameters, "only_untagged", defaultValue: true);
        var maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

        var categoryName = ParameterHelpers.GetString(parameters, "category");
        var builtInCat = CategoryMapper.Map(categoryName);
        // An unresolved category returns early with the known names, before any collection or
        // transaction.
        if (builtInCat == BuiltInCategory.INVALID)
            return new { error = $"Could not resolve category '{categoryName}'.",
                         known = CategoryMapper.KnownNames().ToList() };

        // The view-scoped collector yields only instances in this category that the view returns,
        // not element types.
        var all = new FilteredElementCollector(doc, view.Id)
            .OfCategory(builtInCat)
            .WhereElementIsNotElementType()
            .ToList();

        List<Element> targets = all;
        if (onlyUntagged)
        {
            // Tagged ids are compared as IdStr strings, the same form TaggedElementIds builds.
            var tagged = TaggedElementIds(doc, view.Id);
            targets = all.Where(e => !tagged.Contains(RevitCompat.IdStr(e.Id))).ToList();
        }

        var roomTag = builtInCat == BuiltInCategory.OST_Rooms;
        var affected = 0;
        var skipped = new List<object>();

        if (commit && targets.Count > 0)
        {
            using var t = new Transaction(doc, "ZALLARIA: tag elements");
            t.Start();
            foreach (var el in targets)
            {
                try
                {
                    if (roomTag)
                    {
                        var room = el as Room;
                        // A room with zero area (unplaced or not enclosed) is skipped rather than
                        // tagged.
                        if (room is null || room.Area <= 0)
                        {
                            skipped.Add(new { id = RevitCompat.IdStr(el.Id), reason = "unplaced/unbounded room" });
                            continue;
                        }
                        var lp = room.Location as LocationPoint;
                        if (lp is null)
                        {
                            skipped.Add(new { id = RevitCompat.IdStr(el.Id), reason = "room has no location" });
                            continue;
                        }
                        // The room tag goes at the room's location point, using only its X and Y.
                        doc.Create.NewRoomTag(new LinkElementId(room.Id),
                            new UV(lp.Point.X, lp.Point.Y), view.Id);
                    }
                    else
                    {
                        // TM_ADDBY_CATEGORY uses the category's tag; the leader is added only when
                        // add_leader is set.
                        var anchor = OperationHelpers.AnchorPoint(el);
                        IndependentTag.Create(doc, view.Id, new Reference(el),
                            addLeader, TagMode.TM_ADDBY_CATEGORY,
                            TagOrientation.Horizontal, anchor);
                    }
                    affected++;
                }
                catch (Exception ex)
                {
                    // A failure on one element is only recorded, so the loop goes on and the
                    // transaction still commits the tags that did succeed.
                    skipped.Add(new { id = RevitCompat.IdStr(el.Id), reason = ex.Message });
                }
            }
            t.Commit();
        }

        var result = new Dictionary<string, object?>
        {
            ["mode"] = commit ? "committed" : "preview",
            ["category"] = categoryName,
            ["view"] = view.Name,
            ["matched"] = targets.Count,
            ["affected"] = commit ? affected : targets.Count,
        };
        // max_results caps only the skipped list in the output.
        if (skipped.Count > 0) result["skipped"] = skipped.Take(maxResults).ToList();
        if (!commit)
            result["note"] = $"Preview only — {targets.Count} {categoryName} would be tagged in '{view.Name}'. Re-call with commit:true.";
        return result;
    }

    /// <summary>Ids already carrying an independent tag or, for rooms, a room tag in this view.</summary>
    internal static HashSet<string> TaggedElementIds(Document doc, ElementId viewId)
    {
        // A room tag is not an IndependentTag; it names its room itself.
        var ids = new FilteredElementCollector(doc, viewId).OfCategory(BuiltInCategory.OST_RoomTags)
            .OfType<RoomTag>().Select(t => RevitCompat.IdStr(t.TaggedLocalRoomId)).ToHashSet();
        // Every independent tag in the view is read, and the ids of all its tagged local elements
        // join the room ids in one set.
        var tags = new FilteredElementCollector(doc, viewId)
            .OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>();
        foreach (var tag in tags)
        {
            try
            {
                // A tag can reference several elements, and each of them counts as tagged.
                foreach (var eid in tag.GetTaggedLocalElementIds())
                    ids.Add(RevitCompat.IdStr(eid));
            }
            catch
            {
                // tag without readable tagged-element refs — skip
            }
        }
        return ids;
    }
}
