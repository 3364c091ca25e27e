/*
 * Builds a plan view of the chosen family for each resolved level, plus a sheet holding that view,
 * with sheet numbers running on from a prefix and start number. Every lookup is done before any
 * write: levels, view family type, template and title block. Without commit, the same precomputed
 * numbers and names come back as a preview. With commit, an optional title block activation and
 * then one transaction per level run inside a transaction group, which is assimilated at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Stamp out one plan (or ceiling) view per level — and one sheet per plan
    /// with that view placed on it — in a single transaction group, optionally
    /// off a template. The grind version of this is minutes of dialogs per
    /// level; here it's one call.
    ///
    /// Each pair commits in its own inner transaction, so a level that fails
    /// lands in "skipped" with the reason instead of poisoning the rest of the set.
    /// </summary>
    public class CreatePlanSetOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            Document doc = app.ActiveUIDocument.Document;

            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            // Only "ceilingplan" or "rcp", in any case, select a reflected ceiling plan; any other
            // value, such as "Section", falls back to a floor plan.
            string viewType = (ParameterHelpers.GetString(parameters, "view_type", "FloorPlan") ?? "FloorPlan").ToLowerInvariant();
            ViewFamily family = (viewType == "ceilingplan" || viewType == "rcp")
                ? ViewFamily.CeilingPlan : ViewFamily.FloorPlan;

            // The default 0, or any negative value, leaves the scale the new view gets from its
            // type.
            int scale = ParameterHelpers.GetInt(parameters, "scale", 0);
            string prefix = ParameterHelpers.GetString(parameters, "sheet_prefix", "A") ?? "A";
            int start = ParameterHelpers.GetInt(parameters, "sheet_start", 101);
            string titleblock = ParameterHelpers.GetString(parameters, "titleblock", null);
            string templateName = ParameterHelpers.GetString(parameters, "apply_template", null);

            // Levels: explicit list, else all
            List<string> levelArg = ParameterHelpers.GetStringList(parameters, "levels");
            // Names that resolve to no level are dropped silently, so asking for four levels can
            // yield three. An explicit list keeps the caller's order; only the all-levels branch
            // sorts by elevation.
            List<Level> levels = levelArg.Count > 0
                ? levelArg.Select(n => OperationHelpers.ResolveLevel(doc, n)).Where(l => l != null).ToList()
                : new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).ToList();      // bottom-up — the sane default

            if (levels.Count == 0)
                return new { error = "No levels resolved to build a plan set." };

            // This is looked up before any transaction opens, so a missing type returns an error
            // with nothing created.
            ViewFamilyType vft = OperationHelpers.ResolveViewFamilyType(doc, family, null);
            if (vft == null)
                return new { error = $"No view family type for {family}." };

            // Template: resolve first so a bad name errors before anything is made
            View template = null;
            if (!string.IsNullOrEmpty(templateName))
            {
                // A template must match by full name, ignoring case, while the title block below
                // matches a substring of either its type name or its family name.
                template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => v.IsTemplate && string.Equals(v.Name, templateName, StringComparison.OrdinalIgnoreCase));
                if (template == null)
                    return new
                    {
                        error = $"View template '{templateName}' not found.",
                        available = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                            .Where(v => v.IsTemplate).Select(v => v.Name).OrderBy(n => n).ToList()
                    };
            }

            // Title block: caller's pick, else the document's first
            FamilySymbol tb = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>().FirstOrDefault(s =>
                    string.IsNullOrEmpty(titleblock) ||
                    s.Name.IndexOf(titleblock, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.FamilyName.IndexOf(titleblock, StringComparison.OrdinalIgnoreCase) >= 0);
            // When no title block matched, InvalidElementId is passed on to ViewSheet.Create for
            // every sheet.
            ElementId tbId = tb?.Id ?? ElementId.InvalidElementId;

            // Deterministic sheet numbers: prefix + start, +1 per level
            var plan = levels.Select((l, i) => new
            {
                level = l.Name,
                sheet_number = prefix + (start + i).ToString(),
                sheet_name = l.Name + (family == ViewFamily.CeilingPlan ? " - RCP" : " - Plan")
            }).ToList();

            // The preview returns before any transaction starts, so the document is unchanged.
            if (!commit)
                return new
                {
                    mode = "preview",
                    count = plan.Count,
                    titleblock = tb?.Name ?? "(none)",
                    template = template?.Name,
                    sheets = plan,
                    note = $"Preview only — would create {plan.Count} plan(s) + sheet(s) and place each. Re-call with commit:true."
                };

            var created = new List<object>();
            var skipped = new List<object>();

            using (var tg = new TransactionGroup(doc, "ZALLARIA: create plan set"))
            {
                tg.Start();

                // Ensure the title block family is active exactly once
                if (tb != null && !tb.IsActive)
                    using (var actTx = new Transaction(doc, "Activate title block"))
                    { actTx.Start(); tb.Activate(); actTx.Commit(); }

                // The index i pairs each level with the plan entry at the same position. With
                // prefix "A", start 101 and three levels, the sheets are numbered A101, A102 and
                // A103.
                for (int i = 0; i < levels.Count; i++)
                {
                    Level lvl = levels[i];
                    try
                    {
                        using (var tx = new Transaction(doc, "Plan set: " + lvl.Name))
                        {
                            tx.Start();
                            ViewPlan view = ViewPlan.Create(doc, vft.Id, lvl.Id);
                            // A rejected scale is swallowed without a trace. A rejected template
                            // is captured as template_error, and its view and sheet are still
                            // kept.
                            if (scale > 0)
                                try { view.Scale = scale; } catch { }
                            string templateError = null;
                            if (template != null)
                                try { view.ViewTemplateId = template.Id; } catch (Exception ex) { templateError = ex.Message; }

                            ViewSheet sheet = ViewSheet.Create(doc, tbId);
                            // The number and name come from the precomputed plan, so the committed
                            // sheets carry what the preview showed.
                            sheet.get_Parameter(BuiltInParameter.SHEET_NUMBER)?.Set(plan[i].sheet_number);
                            sheet.get_Parameter(BuiltInParameter.SHEET_NAME)?.Set(plan[i].sheet_name);

                            string placedId = null;
                            // When the view cannot be placed, the sheet is still committed without
                            // a viewport and viewport_id stays null.
                            if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                            {
                                // Place the view 150 mm in from the sheet origin on both axes.
                                Viewport vp = Viewport.Create(doc, sheet.Id, view.Id,
                                    new XYZ(Units.LengthToInternal(150, "mm"), Units.LengthToInternal(150, "mm"), 0));
                                placedId = RevitCompat.IdStr(vp.Id);
                            }
                            // If anything throws before this commit, disposing the uncommitted
                            // transaction rolls back that level's view and sheet. The level is
                            // then never added to created.
                            tx.Commit();

                            created.Add(new
                            {
                                level = lvl.Name,
                                view_id = RevitCompat.IdStr(view.Id),
                                sheet_number = sheet.SheetNumber,
                                viewport_id = placedId,
                                template_error = templateError
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only this level is recorded; the loop moves on to the next one.
                        skipped.Add(new { level = lvl.Name, error = ex.Message });
                    }
                }

                // Assimilate merges the committed inner transactions into a single undo entry
                // under the group's name.
                tg.Assimilate();
            }

            // count reflects successfully created pairs only, and the skipped key is added only
            // when some level failed.
            var result = new Dictionary<string, object>
            {
                ["mode"] = "committed",
                ["count"] = created.Count,
                ["created"] = created
            };
            if (skipped.Count > 0) result["skipped"] = skipped;
            return result;
        }
    }
}
