/*
 * Changes matched elements in bulk (type, flip, pin, group or ungroup), creates sheets, and places
 * views on sheets; each class is an IRevitOperation whose Execute reads its options from the
 * parameters dictionary and returns an anonymous object or dictionary. The element operations take
 * their targets from ElementSelector.Select and return its Error object unchanged when set; other
 * input problems come back as an object with an error key rather than as an exception. Every
 * operation here first works out what it would do and opens a Transaction only when commit is
 * true, so a call without commit reports a preview and leaves the document unchanged. Results
 * mostly share the keys mode, matched, affected and note, with sample and skipped lists capped at
 * max_results.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using ZALLARIA.Shared;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    // ---------------------------------------------------------------------
    // Batch & admin ops — powered by the ElementSelector.
    // Mutations preview by default; pass commit=true to apply.
    // ---------------------------------------------------------------------

    /// <summary>Switch every matched element to a different type.</summary>
    public class ChangeTypeOperation : IRevitOperation
    {
        /// <summary>
        /// target_type is checked before any selection runs, so a missing target costs no element
        /// query; max only truncates the returned lists, never the counts.
        /// </summary>
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int max = ParameterHelpers.GetInt(parameters, "max_results", 500);
            string? target = ParameterHelpers.GetString(parameters, "target_type");
            string? category = ParameterHelpers.GetString(parameters, "category");
            if (string.IsNullOrEmpty(target))
                return new { error = "target_type is required (the type name to switch elements to)." };

            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;

            // category may be null here; when no type resolves, the error carries the available
            // type names for that category so the caller can retry.
            var targetType = OperationHelpers.ResolveType(doc, category, target!);
            if (targetType == null)
                return new { error = $"Could not find a type named '{target}'.", available_types = OperationHelpers.AvailableTypeNames(doc, category), hint = "Pick from available_types (call revit_type_usage to see what's in use)." };

            var skipped = new List<object>();
            var sample = new List<object>();
            int done = 0;
            // This preview pass compares type ids, so a same-named type of another family still
            // switches. Elements already of the target type go to skipped and never reach the sample.
            foreach (var e in sel.Matched)
            {
                // The current type name is read before the skip test but is only used in the
                // sample entry.
                var curName = ElementUtil.TypeName(e, doc);
                if (e.GetTypeId() == targetType.Id) { skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = "already this type" }); continue; }
                sample.Add(new { id = RevitCompat.IdStr(e.Id), from = curName, to = targetType.Name });
            }

            // The transaction opens only when the preview found something to switch; with nothing
            // to switch, a commit call still reports mode "committed" with affected 0.
            if (commit && sample.Count > 0)
            {
                using var t = new Transaction(doc, "ZALLARIA: change type");
                t.Start();
                // The commit pass walks sel.Matched again instead of the sample and repeats the
                // type-id test, so elements already of the target type are skipped a second time
                // without a second skipped entry.
                foreach (var e in sel.Matched)
                {
                    try
                    {
                        if (e.GetTypeId() == targetType.Id) continue;
                        e.ChangeTypeId(targetType.Id);
                        done++;
                    }
                    catch (System.Exception ex) { skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = ex.Message }); }
                }
                // Committed even when some changes threw, so the successful switches are kept.
                t.Commit();
            }

            // Example: 10 matched, 2 already of the target type, 1 throws on commit; a preview
            // reports affected 8, a commit reports affected 7 with 3 skipped entries.
            var result = new Dictionary<string, object?>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["matched"] = sel.Matched.Count,
                ["affected"] = commit ? done : sample.Count,
                ["target_type"] = targetType.Name,
                ["sample"] = sample.Take(max).ToList()
            };
            // skipped is capped at max like sample, and no separate total is reported.
            if (skipped.Count > 0) result["skipped"] = skipped.Take(max).ToList();
            if (!commit) result["note"] = $"Preview only — {sample.Count} element(s) would switch to '{targetType.Name}'. Re-call with commit:true.";
            return result;
        }
    }

    /// <summary>Flip (or mirror) family instances. Only those whose instance can actually flip are acted on.</summary>
    public class FlipElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int max = ParameterHelpers.GetInt(parameters, "max_results", 500);
            // Only "hand" and "rotate" pick those modes; any other value falls through to the
            // facing check and flipFacing, while the transaction name and messages still echo the
            // value as given.
            string how = (ParameterHelpers.GetString(parameters, "flip", "facing") ?? "facing").ToLowerInvariant();

            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;

            // Eligibility is settled in this first pass from the CanFlipHand, CanRotate or
            // CanFlipFacing flags, so the commit pass only touches instances listed here.
            var actionable = new List<FamilyInstance>();
            var skipped = new List<object>();
            foreach (var e in sel.Matched)
            {
                if (e is not FamilyInstance fi) { skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = "not a family instance" }); continue; }
                bool can = how == "hand" ? fi.CanFlipHand : (how == "rotate" ? fi.CanRotate : fi.CanFlipFacing);
                if (!can) { skipped.Add(new { id = RevitCompat.IdStr(e.Id), reason = $"cannot {how} this instance" }); continue; }
                actionable.Add(fi);
            }

            int done = 0;
            if (commit && actionable.Count > 0)
            {
                using var t = new Transaction(doc, "ZALLARIA: flip " + how);
                t.Start();
                foreach (var fi in actionable)
                {
                    try
                    {
                        // The Revit flip calls report failure through their bool result as well as
                        // by throwing; both outcomes end up in skipped.
                        bool ok = how == "hand" ? fi.flipHand() : (how == "rotate" ? fi.rotate() : fi.flipFacing());
                        if (ok) done++; else skipped.Add(new { id = RevitCompat.IdStr(fi.Id), reason = "flip returned false" });
                    }
                    catch (System.Exception ex) { skipped.Add(new { id = RevitCompat.IdStr(fi.Id), reason = ex.Message }); }
                }
                t.Commit();
            }

            // sample lists every actionable instance in both modes, including any whose flip later
            // failed, while affected in commit mode counts only successes.
            var result = new Dictionary<string, object?>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["flip"] = how,
                ["matched"] = sel.Matched.Count,
                ["affected"] = commit ? done : actionable.Count,
                ["sample"] = actionable.Take(max).Select(fi => new { id = RevitCompat.IdStr(fi.Id) }).ToList()
            };
            if (skipped.Count > 0) result["skipped"] = skipped.Take(max).ToList();
            if (!commit) result["note"] = $"Preview only — {actionable.Count} instance(s) can be flipped. Re-call with commit:true.";
            return result;
        }
    }

    /// <summary>Pin / unpin the matched elements.</summary>
    public class PinElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            int max = ParameterHelpers.GetInt(parameters, "max_results", 500);
            // pinned defaults to true, so omitting it pins the selection.
            bool pinned = ParameterHelpers.GetBool(parameters, "pinned", true);

            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;

            // Only elements whose state differs are counted; for example, with pinned true, 5
            // matched and 3 already pinned, needs holds 2 and affected is 2.
            var needs = sel.Matched.Where(e => e.Pinned != pinned).ToList();
            int done = 0;
            if (commit && needs.Count > 0)
            {
                using var t = new Transaction(doc, pinned ? "ZALLARIA: pin" : "ZALLARIA: unpin");
                t.Start();
                // done rises only after the assignment succeeds, so affected counts real changes,
                // but failed elements are not reported anywhere.
                foreach (var e in needs) { try { e.Pinned = pinned; done++; } catch { /* some system elements cannot pin */ } }
                t.Commit();
            }

            var result = new Dictionary<string, object?>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["pinned"] = pinned,
                ["matched"] = sel.Matched.Count,
                ["affected"] = commit ? done : needs.Count,
                ["sample"] = needs.Take(max).Select(e => new { id = RevitCompat.IdStr(e.Id) }).ToList()
            };
            if (!commit) result["note"] = $"Preview only — {needs.Count} element(s) would be {(pinned ? "pinned" : "unpinned")}. Re-call with commit:true.";
            return result;
        }
    }

    /// <summary>Group the matched model elements into a single Revit group, or ungroup matched groups.</summary>
    public class GroupElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            // Any operation value other than "ungroup" takes the grouping path below.
            string how = (ParameterHelpers.GetString(parameters, "operation", "group") ?? "group").ToLowerInvariant();
            string? groupName = ParameterHelpers.GetString(parameters, "group_name");

            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;

            if (how == "ungroup")
            {
                // Only Group elements in the selection are ungrouped; other matched elements are
                // ignored and matched reports the group count, not the selection size.
                var groups = sel.Matched.OfType<Group>().ToList();
                int done = 0;
                if (commit && groups.Count > 0)
                {
                    using var t = new Transaction(doc, "ZALLARIA: ungroup");
                    t.Start();
                    // Failures are swallowed, so affected can be lower than matched with no
                    // explanation in the result.
                    foreach (var g in groups) { try { g.UngroupMembers(); done++; } catch { } }
                    t.Commit();
                }
                return new Dictionary<string, object?>
                {
                    ["mode"] = commit ? "committed" : "preview",
                    ["operation"] = "ungroup",
                    ["matched"] = groups.Count,
                    ["affected"] = commit ? done : groups.Count,
                    ["note"] = commit ? null : $"Preview only — {groups.Count} group(s) would be ungrouped. Re-call with commit:true."
                };
            }

            // The two-element minimum is enforced in preview too, so a preview never promises a
            // group that a commit would refuse.
            if (sel.Matched.Count < 2) return new { error = "Grouping needs at least 2 elements in the selection." };
            string? newGroupId = null;
            if (commit)
            {
                using var t = new Transaction(doc, "ZALLARIA: group");
                t.Start();
                // All matched ids go into one NewGroup call; if it throws, the exception leaves
                // Execute and the disposed, uncommitted transaction rolls the group back.
                var g = doc.Create.NewGroup(sel.Matched.Select(e => e.Id).ToList());
                if (!string.IsNullOrEmpty(groupName) && g.GroupType != null)
                {
                    // A rename failure leaves the type's default name, but the group itself is
                    // still created and committed.
                    try { g.GroupType.Name = groupName!; } catch { /* type name may collide */ }
                }
                newGroupId = RevitCompat.IdStr(g.Id);
                t.Commit();
            }
            // affected is the selection size in both modes, and group_id stays null in a preview.
            return new Dictionary<string, object?>
            {
                ["mode"] = commit ? "committed" : "preview",
                ["operation"] = "group",
                ["matched"] = sel.Matched.Count,
                ["affected"] = commit ? sel.Matched.Count : sel.Matched.Count,
                ["group_id"] = newGroupId,
                ["note"] = commit ? null : $"Preview only — {sel.Matched.Count} element(s) would be grouped. Re-call with commit:true."
            };
        }
    }

    // ---------------------------------------------------------------------
    // Sheets & annotations
    // ---------------------------------------------------------------------

    /// <summary>Create one or more sheets — with or without a placed titleblock, number/name per sheet.</summary>
    public class CreateSheetsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            string? titleblockName = ParameterHelpers.GetString(parameters, "titleblock");

            // sheets: either a single number/name from the top level, or a list
            var rows = ParameterHelpers.GetFilters(parameters, "sheets");
            // The top-level number and name are consulted only when no sheets list was given, so
            // they are ignored whenever the list has entries.
            if (rows.Count == 0)
            {
                string? num = ParameterHelpers.GetString(parameters, "number"), nm = ParameterHelpers.GetString(parameters, "name");
                if (!string.IsNullOrEmpty(num) || !string.IsNullOrEmpty(nm))
                    rows.Add(new Dictionary<string, object?> { ["number"] = num, ["name"] = nm });
            }
            if (rows.Count == 0) return new { error = "Provide a sheet 'number'/'name' or a 'sheets' list." };

            // Every titleblock type in the document is gathered, in collector order.
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>().ToList();
            // A given titleblock name matches as a case-insensitive substring of the type or
            // family name, taking the first hit; with no name the first titleblock found is used,
            // and with no hit the sheets are created without one.
            var titleblock = string.IsNullOrEmpty(titleblockName)
                ? symbols.FirstOrDefault()
                : symbols.FirstOrDefault(s => s.Name.IndexOf(titleblockName!, System.StringComparison.OrdinalIgnoreCase) >= 0
                                           || s.FamilyName.IndexOf(titleblockName!, System.StringComparison.OrdinalIgnoreCase) >= 0);
            var tbId = titleblock?.Id ?? ElementId.InvalidElementId;

            if (!commit)
                return new
                {
                    mode = "preview", count = rows.Count,
                    titleblock = titleblock?.Name ?? "(none)",
                    sheets = rows.Select(r => new { number = ParameterHelpers.GetString(r, "number"), name = ParameterHelpers.GetString(r, "name") }).ToList(),
                    note = $"Preview only — would create {rows.Count} sheet(s). Re-call with commit:true."
                };

            var created = new List<object>();
            using var t = new Transaction(doc, "ZALLARIA: create sheets");
            t.Start();
            // A family symbol must be active before instances of it can be placed, and activation
            // has to happen inside the open transaction.
            if (titleblock != null && !titleblock.IsActive) titleblock.Activate();
            foreach (var r in rows)
            {
                // Passing InvalidElementId creates a sheet with no titleblock; an exception
                // anywhere in this loop escapes, and disposing the uncommitted transaction rolls
                // back every sheet in the batch.
                var sheet = ViewSheet.Create(doc, tbId);
                string? num = ParameterHelpers.GetString(r, "number");
                string? nm = ParameterHelpers.GetString(r, "name");
                // An empty number or name keeps the value Revit assigned when creating the sheet.
                if (!string.IsNullOrEmpty(num)) sheet.get_Parameter(BuiltInParameter.SHEET_NUMBER)?.Set(num);
                if (!string.IsNullOrEmpty(nm)) sheet.get_Parameter(BuiltInParameter.SHEET_NAME)?.Set(nm);
                // Number and name are read back from the sheet, so the response shows the values
                // actually stored.
                created.Add(new { id = RevitCompat.IdStr(sheet.Id), sheet_number = sheet.SheetNumber, sheet_name = sheet.Name });
            }
            t.Commit();
            return new { mode = "committed", count = created.Count, created };
        }
    }

    /// <summary>Place plan/section/detail views (and schedules) onto a sheet, non-overlapping, via Viewport / ScheduleSheetInstance.</summary>
    public class PlaceViewsOnSheetOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            string? sheetKey = ParameterHelpers.GetString(parameters, "sheet");
            // The sheet is resolved before views, so an unknown or missing sheet key fails before
            // any view lookup.
            var sheet = ResolveSheet(doc, sheetKey);
            if (sheet == null) return new { error = $"Sheet '{sheetKey}' not found (by number or id)." };

            var viewNames = ParameterHelpers.GetStringList(parameters, "views");
            if (viewNames.Count == 0) return new { error = "Provide 'views' (names or ids) to place." };
            // Entries that do not resolve are dropped silently, so matched can be smaller than the
            // list given and those names never appear in skipped.
            var views = viewNames.Select(v => OperationHelpers.ResolveView(doc, v, false)).Where(v => v != null)
                                  .ToList();

            var skipped = new List<object>();
            var placed = new List<object>();
            // The preview does not test placeability or duplicates, so its affected count is the
            // number of resolved views and can exceed what a commit places.
            if (!commit)
                return new { mode = "preview", sheet = sheet.SheetNumber, matched = views.Count, affected = views.Count,
                             note = $"Preview only — would place {views.Count} view(s) on sheet {sheet.SheetNumber}. Re-call with commit:true." };

            using var t = new Transaction(doc, "ZALLARIA: place views on sheet");
            t.Start();
            // slot advances only after a successful placement, so skipped views leave no gaps;
            // Slot lays positions out three per row at a 200 mm pitch from 150 mm, e.g. index 4
            // gives column 1 and row 1, i.e. 350 mm by 350 mm.
            int slot = 0;
            foreach (var view in views)
            {
                try
                {
                    if (view is ViewSchedule sched)
                    {
                        // already on this sheet?
                        var existing = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance))
                            .Cast<ScheduleSheetInstance>().Any(s => s.ScheduleId == sched.Id);
                        if (existing) { skipped.Add(new { view = view.Name, reason = $"already on this sheet ({sheet.SheetNumber})" }); continue; }
                        // Only a duplicate on this sheet blocks the schedule; placement on other
                        // sheets is not checked.
                        var ssi = ScheduleSheetInstance.Create(doc, sheet.Id, sched.Id, Slot(slot));
                        placed.Add(new { view = view.Name, kind = "schedule", id = RevitCompat.IdStr(ssi.Id) });
                        slot++;
                        continue;
                    }
                    // When Revit refuses the view, the reason is worked out in order: already on
                    // another sheet, then a view template, then an unplaceable view kind.
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                    {
                        // find the sheet that already carries it, to give the agent a lead
                        var host = SheetContaining(doc, view.Id);
                        string why = host != null ? $"already placed on sheet {host.SheetNumber} (a drawing view can only be on one sheet)"
                            : view.IsTemplate ? "this is a view template and cannot be placed"
                            : "this view kind cannot be placed on a sheet";
                        skipped.Add(new { view = view.Name, reason = why });
                        continue;
                    }
                    var vp = Viewport.Create(doc, sheet.Id, view.Id, Slot(slot));
                    placed.Add(new { view = view.Name, kind = "viewport", id = RevitCompat.IdStr(vp.Id) });
                    slot++;
                }
                catch (System.Exception ex) { skipped.Add(new { view = view.Name, reason = ex.Message }); }
            }
            t.Commit();

            var result = new Dictionary<string, object?>
            {
                ["mode"] = "committed", ["sheet"] = sheet.SheetNumber,
                ["matched"] = views.Count, ["affected"] = placed.Count,
                ["placed"] = placed
            };
            if (skipped.Count > 0) result["skipped"] = skipped;
            return result;
        }

        /// <summary>
        /// Lookup order is element id string, then sheet number, then sheet name, the last two
        /// case-insensitive; a key of "101" therefore matches an element whose id is 101 before a
        /// sheet numbered 101.
        /// </summary>
        private static ViewSheet? ResolveSheet(Document doc, string? nameOrId)
        {
            if (string.IsNullOrEmpty(nameOrId)) return null;
            var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
            return sheets.FirstOrDefault(s => RevitCompat.IdStr(s.Id) == nameOrId)
                ?? sheets.FirstOrDefault(s => string.Equals(s.SheetNumber, nameOrId, System.StringComparison.OrdinalIgnoreCase))
                ?? sheets.FirstOrDefault(s => string.Equals(s.Name, nameOrId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Scans every viewport in the document and returns the sheet of the first one showing the
        /// view, or null when none does.
        /// </summary>
        private static ViewSheet? SheetContaining(Document doc, ElementId viewId)
        {
            var vport = new FilteredElementCollector(doc).OfClass(typeof(Viewport))
                .Cast<Viewport>().FirstOrDefault(vp => vp.ViewId == viewId);
            return vport != null ? doc.GetElement(vport.SheetId) as ViewSheet : null;
        }

        // grid-stagger so placements don't land on top of each other / off-sheet
        internal static XYZ Slot(int idx) => new XYZ(
            Units.LengthToInternal(150 + (idx % 3) * 200, "mm"), Units.LengthToInternal(150 + (idx / 3) * 200, "mm"), 0);
    }
}
