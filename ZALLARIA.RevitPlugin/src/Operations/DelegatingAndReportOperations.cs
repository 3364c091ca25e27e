/*
 * Provides request operations of two kinds: thin entries that set one parameter and hand the
 * request to an existing operation, and read-only reports that query the active document and
 * return anonymous objects. The entries build their parameter set through ParameterCopy.With,
 * which never alters the caller's dictionary and lets the fixed key win over whatever the caller
 * sent under it. The reports read app.ActiveUIDocument.Document and open no transaction. Five of
 * them cap their lists with max_results but still report full counts and a truncated flag.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    // ---------------------------------------------------------------------
    // Entries that hand their request to an existing operation
    // ---------------------------------------------------------------------

    internal static class ParameterCopy
    {
        /// <summary>A copy of the caller's parameters with one key set; the caller's dictionary is left as sent.</summary>
        internal static Dictionary<string, object> With(Dictionary<string, object> p, string key, object value)
        {
            // A null parameter set yields an empty dictionary rather than an error. The copy uses
            // the default case-sensitive comparer whatever comparer the caller's dictionary had,
            // so a sent key that differs from key only in case, such as "Category", stays beside
            // the new entry.
            var copy = p == null ? new Dictionary<string, object>() : new Dictionary<string, object>(p);
            // Assignment overwrites any value the caller sent under the same key: a request with
            // category "Doors" sent to TagAllWallsOperation reaches tag_elements as "Walls".
            copy[key] = value;
            return copy;
        }
    }

    /// <summary>tag_elements with the category fixed to Walls.</summary>
    public class TagAllWallsOperation : IRevitOperation
    {
        /// <summary>
        /// Each call creates a new TagElementsOperation, and every other parameter reaches it
        /// unchanged.
        /// </summary>
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
            => new TagElementsOperation().Execute(app, ParameterCopy.With(parameters, "category", "Walls"));
    }

    /// <summary>tag_elements with the category fixed to Rooms.</summary>
    public class TagAllRoomsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
            => new TagElementsOperation().Execute(app, ParameterCopy.With(parameters, "category", "Rooms"));
    }

    /// <summary>purge_unused's read-only preview: commit is always false.</summary>
    public class EstimatePurgeOperation : IRevitOperation
    {
        /// <summary>
        /// Because the copy overwrites commit, a caller that sends commit true still gets only the
        /// preview from purge_unused.
        /// </summary>
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
            => new PurgeUnusedOperation().Execute(app, ParameterCopy.With(parameters, "commit", false));
    }

    /// <summary>
    /// One entry for "operation": select (show_elements), isolate / hide / reset (isolate_elements'
    /// temporary view modes), color (override_graphics), delete (delete_elements). The other
    /// parameters pass through unchanged, commit included.
    /// </summary>
    public class OperateElementOperation : IRevitOperation
    {
        /// <summary>
        /// Listed back in the reply for an unrecognised operation; the switch below does not read
        /// it, so a new case needs its name added here for the reply to list it.
        /// </summary>
        private static readonly string[] Supported = { "select", "isolate", "hide", "reset", "color", "delete" };

        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            // A missing operation becomes an empty string, falls to the default case and gives
            // "Unknown operation ''". Lowercasing with the invariant culture makes "Hide" and
            // "HIDE" match "hide".
            var op = (ParameterHelpers.GetString(parameters, "operation") ?? "").ToLowerInvariant();
            switch (op)
            {
                case "select":
                    return new ShowElementsOperation().Execute(app, ParameterCopy.With(parameters, "action", "select"));
                case "isolate":
                case "hide":
                case "reset":
                    // The lowercased operation name itself becomes the mode, so "Reset" reaches
                    // isolate_elements as mode "reset", and a mode the caller sent is overwritten.
                    return new IsolateElementsOperation().Execute(app, ParameterCopy.With(parameters, "mode", op));
                case "color":
                    return new OverrideGraphicsOperation().Execute(app, ParameterCopy.With(parameters, "action", "color"));
                case "delete":
                    // This is the one branch that passes the caller's dictionary as it came, with
                    // no key added; in every branch the operation key travels along to the target.
                    return new DeleteElementsOperation().Execute(app, parameters);
                default:
                    return new { error = $"Unknown operation '{op}'.", supported = Supported };
            }
        }
    }

    // ---------------------------------------------------------------------
    // Read-only reports
    // ---------------------------------------------------------------------

    /// <summary>Categories holding placed elements, with element counts, largest first.</summary>
    public class ListCategoriesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // Only element instances with a category are counted. They are grouped by category
            // name, so two categories sharing a name fold into one entry. category_type and
            // sample_ids come from the group's first elements in collector order, at most three
            // ids. Ties in count sort by name: counts 120, 80 and 80 list the 120 first, then the
            // two 80s alphabetically.
            var categories = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null)
                .GroupBy(e => e.Category.Name)
                .Select(g => new
                {
                    name = g.Key,
                    count = g.Count(),
                    category_type = g.First().Category.CategoryType.ToString(),
                    // Whether the category parameter of the other operations resolves this name.
                    known = CategoryMapper.Map(g.Key) != BuiltInCategory.INVALID,
                    sample_ids = g.Take(3).Select(e => RevitCompat.IdStr(e.Id)).ToList()
                })
                .OrderByDescending(c => c.count).ThenBy(c => c.name)
                .ToList();

            // total_elements sums the group counts, so it covers only categorised instances, not
            // every element in the document; an empty model gives an empty list and zeros.
            return new { categories, count = categories.Count, total_elements = categories.Sum(c => c.count) };
        }
    }

    /// <summary>Warnings grouped by description, most frequent first, with the failing element ids.</summary>
    public class SummarizeWarningsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // max_results limits only the groups returned; total and group_count still reflect
            // every warning.
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 50);
            var warnings = doc.GetWarnings();
            // Warnings with identical description text collapse into one group whichever elements
            // they concern; ties in frequency sort by description.
            var groups = warnings.GroupBy(w => w.GetDescriptionText())
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                .ToList();

            // truncated is set when more groups exist than max_results: with 60 groups and the
            // default 50, ten are left out. Each group's severity is its first warning's, and its
            // element ids are de-duplicated across the group's warnings and capped at 20, so count
            // can exceed the number of ids shown.
            return new
            {
                total = warnings.Count,
                group_count = groups.Count,
                groups = groups.Take(maxResults).Select(g => new
                {
                    description = g.Key,
                    count = g.Count(),
                    severity = g.First().GetSeverity().ToString(),
                    element_ids = g.SelectMany(w => w.GetFailingElements()).Select(id => RevitCompat.IdStr(id))
                        .Distinct().Take(20).ToList()
                }).ToList(),
                truncated = groups.Count > maxResults
            };
        }
    }

    /// <summary>Sheetable views placed on no sheet, counting Viewport and ScheduleSheetInstance as model_audit does.</summary>
    public class FindUnplacedViewsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);

            // Ids of views that appear on some sheet. A Viewport points at its view through
            // ViewId, while schedules are placed through ScheduleSheetInstance, so both scans are
            // needed or every placed schedule would be reported as unplaced.
            var placed = new HashSet<ElementId>();
            foreach (Viewport v in new FilteredElementCollector(doc).OfClass(typeof(Viewport))) placed.Add(v.ViewId);
            foreach (ScheduleSheetInstance s in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))) placed.Add(s.ScheduleId);

            // Templates and view types that are not placed as views (sheets, browsers, internal
            // and undefined views) are dropped first; total_views counts only what remains.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType is not (ViewType.Undefined or ViewType.DrawingSheet
                    or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal))
                .ToList();
            // Sorting by view type name, then view name, keeps the capped list grouped by type.
            var unplaced = views.Where(v => !placed.Contains(v.Id))
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name).ToList();

            // by_type counts every unplaced view, including those past max_results, while views
            // holds at most max_results entries.
            return new
            {
                total_views = views.Count,
                unplaced_count = unplaced.Count,
                by_type = unplaced.GroupBy(v => v.ViewType.ToString()).ToDictionary(g => g.Key, g => g.Count()),
                views = unplaced.Take(maxResults)
                    .Select(v => new { id = RevitCompat.IdStr(v.Id), name = v.Name, view_type = v.ViewType.ToString() }).ToList(),
                truncated = unplaced.Count > maxResults
            };
        }
    }

    /// <summary>Element types sharing a category and a name (model_audit's duplicate_types check), with their ids.</summary>
    public class FindDuplicateTypesOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            // Types with no category or an empty name are left out. The key is the pair of
            // category name and type name, so two "Generic - 200mm" wall types form a group of 2,
            // while a floor type of the same name stays apart.
            var dupes = new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(t => t.Category != null && !string.IsNullOrEmpty(t.Name))
                .GroupBy(t => (cat: t.Category.Name, name: t.Name))
                .Where(g => g.Count() > 1)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.cat).ThenBy(g => g.Key.name)
                .ToList();

            // duplicate_types counts every type in every group, the first of each included: groups
            // of 2 and 3 give duplicate_groups 2 and duplicate_types 5. family is the family name
            // only for FamilySymbol types and empty for the others, such as system wall types.
            return new
            {
                duplicate_groups = dupes.Count,
                duplicate_types = dupes.Sum(g => g.Count()),
                groups = dupes.Take(maxResults).Select(g => new
                {
                    category = g.Key.cat,
                    name = g.Key.name,
                    count = g.Count(),
                    types = g.Select(t => new { id = RevitCompat.IdStr(t.Id), family = t is FamilySymbol fs ? fs.FamilyName : "" }).ToList()
                }).ToList(),
                truncated = dupes.Count > maxResults
            };
        }
    }

    /// <summary>Design options with the number of elements each holds.</summary>
    public class ListDesignOptionsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // First pass: one scan over all element instances, counting per option id those that
            // carry a design option; elements of the main model have none and are skipped.
            var counts = new Dictionary<ElementId, int>();
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var option = e.DesignOption;
                if (option == null) continue;
                // TryGetValue starts an unseen option at 1 and increments a known one.
                counts[option.Id] = counts.TryGetValue(option.Id, out var c) ? c + 1 : 1;
            }

            // Second pass lists every design option, giving 0 to one that holds no instances,
            // sorted by name only.
            var options = new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).Cast<DesignOption>()
                .Select(o => new
                {
                    id = RevitCompat.IdStr(o.Id),
                    name = o.Name,
                    is_primary = o.IsPrimary,
                    element_count = counts.TryGetValue(o.Id, out var c) ? c : 0
                })
                .OrderBy(o => o.name).ToList();

            // elements_in_options sums the first-pass counts, so it is the number of instances
            // that sit in any option.
            return new { design_options = options, count = options.Count, elements_in_options = counts.Values.Sum() };
        }
    }

    /// <summary>Group types placed exactly once: candidates for ungrouping.</summary>
    public class FindSingletonGroupsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            // Group instances keyed by their group type id; group_types_placed is the number of
            // these keys, the group types with at least one placed instance.
            var byType = new FilteredElementCollector(doc).OfClass(typeof(Group)).Cast<Group>()
                .GroupBy(g => g.GetTypeId()).ToList();
            // A type with exactly one instance yields that instance, and a type placed twice or
            // more yields nothing. GroupType and Category are null-guarded, so a missing one
            // reports an empty string.
            var singles = byType.Where(t => t.Count() == 1).Select(t => t.First())
                .Select(g => new
                {
                    group_id = RevitCompat.IdStr(g.Id),
                    type_id = RevitCompat.IdStr(g.GetTypeId()),
                    group_type = g.GroupType?.Name ?? "",
                    category = g.Category?.Name ?? ""
                })
                .OrderBy(g => g.group_type).ToList();

            // truncated compares the full singleton count with max_results; singleton_count itself
            // is not capped.
            return new
            {
                group_types_placed = byType.Count,
                singleton_count = singles.Count,
                singletons = singles.Take(maxResults).ToList(),
                truncated = singles.Count > maxResults
            };
        }
    }

    /// <summary>CAD files in the model, imported or linked.</summary>
    public class ListImportsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // The name is that of the import's type element, looked up by type id, and empty when
            // that lookup gives null.
            var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>()
                .Select(i => new
                {
                    id = RevitCompat.IdStr(i.Id),
                    name = doc.GetElement(i.GetTypeId())?.Name ?? "",
                    is_linked = i.IsLinked,
                    pinned = i.Pinned
                })
                .OrderBy(i => i.name).ToList();

            // is_linked splits every entry one way or the other, so linked plus imported equals
            // count.
            return new
            {
                imports,
                count = imports.Count,
                linked = imports.Count(i => i.is_linked),
                imported = imports.Count(i => !i.is_linked)
            };
        }
    }

    /// <summary>
    /// Elements of a category in the active view that no independent tag in the view references,
    /// found as tag_elements finds its targets.
    /// </summary>
    public class FindUntaggedElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var view = doc.ActiveView;
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            var categoryName = ParameterHelpers.GetString(parameters, "category");
            // A category name CategoryMapper cannot resolve returns an error carrying the known
            // names in place of a result.
            var bic = CategoryMapper.Map(categoryName);
            if (bic == BuiltInCategory.INVALID)
                return new { error = $"Could not resolve category '{categoryName}'.",
                             known = CategoryMapper.KnownNames().ToList() };

            // Tagged elements are held as id strings, which is why each candidate's id goes
            // through RevitCompat.IdStr before the lookup below.
            var tagged = TagElementsOperation.TaggedElementIds(doc, view.Id);

            // The view-scoped collector limits candidates to instances of the category that the
            // active view collects; element types are excluded.
            var all = new FilteredElementCollector(doc, view.Id).OfCategory(bic).WhereElementIsNotElementType().ToList();
            var untagged = all.Where(e => !tagged.Contains(RevitCompat.IdStr(e.Id))).ToList();

            // total and untagged_count cover the whole view; sample holds at most max_results
            // entries, each named through ElementUtil.TypeName.
            return new
            {
                category = categoryName,
                view = view.Name,
                total = all.Count,
                untagged_count = untagged.Count,
                sample = untagged.Take(maxResults)
                    .Select(e => new { id = RevitCompat.IdStr(e.Id), name = ElementUtil.TypeName(e, doc) }).ToList(),
                truncated = untagged.Count > maxResults
            };
        }
    }
}
