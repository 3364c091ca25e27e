/*
 * Turns a request into a persistent parameter filter on the active document. Execute reads the
 * inputs and checks them, maps category names to ids, and resolves the parameter against one
 * sample element so that BuildRule can choose a rule matching its storage type. A problem at any
 * of these steps returns an anonymous error object and stops there. Without commit:true it only
 * returns a preview. With it, one transaction creates the filter and, when asked, adds it to the
 * active view with a hide, halftone or colour override.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Creates a persistent parameter ViewFilter — geometry selected by its semantic
    /// properties (fire_rating, a warning code like W_WINDOW_OVERSIZED, phase, category) — and
    /// applies it to the active view with an override (colour / halftone / hide). This is how
    /// "render windows bigger than 3 m² red" or "colour the walls of each phase" becomes a
    /// durable, documented Revit state instead of a one-off selection.
    /// </summary>
    public class CreateViewFilterOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // Defaults to false, so a call that leaves out "commit" only previews and writes
            // nothing to the document.
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);

            string? name = ParameterHelpers.GetString(parameters, "name");
            string? paramName = ParameterHelpers.GetString(parameters, "parameter");
            // Both op and action are lower-cased, so "Greater" or "HIDE" match the lower-case
            // cases in BuildRule and in the override branch.
            string op = (ParameterHelpers.GetString(parameters, "op", "equals") ?? "equals").ToLowerInvariant();
            string? value = ParameterHelpers.GetString(parameters, "value");
            string? unit = ParameterHelpers.GetString(parameters, "unit");
            bool applyToView = ParameterHelpers.GetBool(parameters, "apply_to_active_view", true);
            string action = (ParameterHelpers.GetString(parameters, "action", "color") ?? "color").ToLowerInvariant();

            if (string.IsNullOrEmpty(name)) return new { error = "A filter 'name' is required." };
            if (string.IsNullOrEmpty(paramName)) return new { error = "A 'parameter' to filter on is required." };

            var cats = ParameterHelpers.GetStringList(parameters, "categories");
            // The single "category" key is read only when the "categories" list is empty, so the
            // list wins when both are given.
            if (cats.Count == 0)
            {
                var c = ParameterHelpers.GetString(parameters, "category");
                if (!string.IsNullOrEmpty(c)) cats.Add(c);
            }
            if (cats.Count == 0) return new { error = "A 'category' (or 'categories') is required." };

            var catIds = new List<ElementId>();
            foreach (var cn in cats)
            {
                var b = CategoryMapper.Map(cn);
                // One unresolvable name stops the whole call instead of being skipped, and the
                // known names are returned so the caller can retry.
                if (b == BuiltInCategory.INVALID) return new { error = $"Could not resolve category '{cn}'.", available = CategoryMapper.KnownNames().ToList() };
                var cat = Category.GetCategory(doc, b);
                // A name that maps to a built-in category with no Category object in this document
                // is dropped, so catIds can end up shorter than cats.
                if (cat != null) catIds.Add(cat.Id);
            }
            if (catIds.Count == 0) return new { error = "No valid categories resolved." };

            // Resolve the parameter against the first category's element (for type/unit).
            var probe = new FilteredElementCollector(doc).OfCategory(CategoryMapper.Map(cats[0]))
                .WhereElementIsNotElementType().FirstElement();
            if (probe == null) return new { error = $"No elements in '{cats[0]}' to resolve the parameter against." };
            // The parameter is resolved only against an instance of the first listed category, so
            // its storage type and units are taken to hold for the other categories too.
            var rp = ParameterResolver.Resolve(probe, doc, paramName!);
            if (!rp.Found)
                return new { error = $"Parameter '{paramName}' not found on {cats[0]}.", suggestions = ParameterResolver.AvailableNames(probe, doc) };

            FilterRule? rule;
            try { rule = BuildRule(rp, op, value, unit); }
            catch (Exception ex) { return new { error = "Could not build filter rule: " + ex.Message }; }
            // Null also comes back when the value fails to parse as a number for numeric
            // parameters, and that case gets this same operator message.
            if (rule == null) return new { error = $"Operator '{op}' is not supported for this parameter's type." };

            if (!commit)
            {
                // Nothing in the document is touched here. For example, parameter "Area", op
                // "greater", value "3" and unit "m2" give the rule text "Area greater 3 m2".
                return new Dictionary<string, object?>
                {
                    ["mode"] = "preview",
                    ["filter"] = name,
                    ["categories"] = cats,
                    ["rule"] = $"{paramName} {op} {value}{(string.IsNullOrEmpty(unit) ? "" : " " + unit)}",
                    ["apply_to_active_view"] = applyToView,
                    ["action"] = action,
                    ["note"] = $"Preview only — would create this persistent filter{(applyToView ? " and apply it to '" + doc.ActiveView.Name + "'." : ".")} Re-call with commit:true."
                };
            }

            ParameterFilterElement filter;
            // Creating the filter and setting its view overrides share one transaction, so they
            // commit together.
            using (var t = new Transaction(doc, "ZALLARIA: create view filter"))
            {
                t.Start();
                filter = ParameterFilterElement.Create(doc, name, catIds);
                filter.SetElementFilter(new ElementParameterFilter(rule));
                if (applyToView)
                {
                    var view = doc.ActiveView;
                    // When the active view does not allow graphics overrides, the filter is still
                    // created but is not added to any view.
                    if (view.AreGraphicsOverridesAllowed())
                    {
                        view.AddFilter(filter.Id);
                        // Any action other than "hide" or "halftone" falls through to the colour
                        // override.
                        if (action == "hide")
                        {
                            view.SetFilterVisibility(filter.Id, false);
                        }
                        else
                        {
                            var ogs = new OverrideGraphicSettings();
                            if (action == "halftone")
                            {
                                ogs.SetHalftone(true);
                            }
                            else
                            {
                                // Red is the default colour. The int-to-byte casts are unchecked
                                // and keep the low byte, so r = 300 becomes 44.
                                var col = new Color(
                                    (byte)ParameterHelpers.GetInt(parameters, "r", 255),
                                    (byte)ParameterHelpers.GetInt(parameters, "g", 0),
                                    (byte)ParameterHelpers.GetInt(parameters, "b", 0));
                                var fill = OperationHelpers.FindSolidFill(doc);
                                ogs.SetSurfaceForegroundPatternColor(col);
                                ogs.SetProjectionLineColor(col);
                                // The solid fill pattern is set only when one is found; otherwise
                                // only the colours are overridden.
                                if (fill != null) ogs.SetSurfaceForegroundPatternId(fill.Id);
                            }
                            view.SetFilterOverrides(filter.Id, ogs);
                        }
                    }
                }
                t.Commit();
            }
            // applied_to checks the active view again and is null when the filter was not added to
            // it.
            return new Dictionary<string, object?>
            {
                ["mode"] = "committed",
                ["filter_id"] = RevitCompat.IdStr(filter.Id),
                ["filter"] = name,
                ["applied_to"] = applyToView && doc.ActiveView.AreGraphicsOverridesAllowed() ? doc.ActiveView.Name : null
            };
        }

        /// <summary>
        /// Chooses the rule factory by the parameter's storage type. It returns null for an
        /// operator the type does not support, for a value that does not parse, or for any other
        /// storage type.
        /// </summary>
        private static FilterRule? BuildRule(ResolvedParameter rp, string op, string? value, string? unit)
        {
            var pid = rp.ParameterId;
            switch (rp.Storage)
            {
                case StorageType.String:
                    switch (op)
                    {
                        // A missing value is treated as an empty string for string rules.
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, value ?? "");
                        case "not_equals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, value ?? "");
                        // Only string parameters support "contains", and they get no greater or
                        // less rules.
                        case "contains": return ParameterFilterRuleFactory.CreateContainsRule(pid, value ?? "");
                        default: return null;
                    }
                case StorageType.Double:
                {
                    // Invariant culture means "3.5" always uses a dot. NumberStyles.Any also
                    // accepts group separators, so "1,000" parses as 1000.
                    if (!double.TryParse(value, System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double d)) return null;
                    // The number is converted to Revit internal units using the given unit. The
                    // tolerance below is applied to that converted value.
                    double internalValue = rp.ToInternal(d, unit);
                    const double eps = 1e-6;
                    switch (op)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, internalValue, eps);
                        case "not_equals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, internalValue, eps);
                        case "greater": return ParameterFilterRuleFactory.CreateGreaterRule(pid, internalValue, eps);
                        case "less": return ParameterFilterRuleFactory.CreateLessRule(pid, internalValue, eps);
                        default: return null;
                    }
                }
                case StorageType.Integer:
                {
                    // This parse uses the current culture and integer style, so "3.0" fails and
                    // the method returns null.
                    if (!int.TryParse(value, out int i)) return null;
                    switch (op)
                    {
                        case "equals": return ParameterFilterRuleFactory.CreateEqualsRule(pid, i);
                        case "not_equals": return ParameterFilterRuleFactory.CreateNotEqualsRule(pid, i);
                        case "greater": return ParameterFilterRuleFactory.CreateGreaterRule(pid, i);
                        case "less": return ParameterFilterRuleFactory.CreateLessRule(pid, i);
                        default: return null;
                    }
                }
            }
            // Other storage types, such as ElementId, land here and get the unsupported-operator
            // error.
            return null;
        }
    }
}
