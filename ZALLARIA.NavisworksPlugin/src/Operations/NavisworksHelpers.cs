/*
 * Shared static helpers for the plugin's operations. They fetch the active document, walk the
 * model tree, and recursively search the saved-item trees for selection sets, viewpoints, clash
 * tests and clash results. They also turn clash results and model items into plain anonymous
 * records for export. Parameter readers convert loosely typed values from a string-keyed
 * dictionary into strings, ints, doubles and bools, falling back to defaults. Reflection helpers
 * read or write properties by name and swallow failures, so the record builders keep going when a
 * member is absent or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.NavisworksPlugin.Operations
{
    internal static class NavisworksHelpers
    {
        /// <summary>
        /// Throws instead of returning null, so callers can use the result directly. A document
        /// that exists but is clear, with nothing loaded, is rejected the same way as a missing
        /// one.
        /// </summary>
        public static Document RequireDocument()
        {
            var doc = Application.ActiveDocument;
            if (doc == null || doc.IsClear)
                throw new InvalidOperationException("No active Navisworks document");
            return doc;
        }

        /// <summary>
        /// Iterator that yields every item of every model, each model's root included, in the order
        /// DescendantsAndSelf gives. Models with a null root are skipped, and no work runs until
        /// the caller enumerates.
        /// </summary>
        public static IEnumerable<ModelItem> AllItems(Document doc)
        {
            foreach (Model model in doc.Models)
            {
                if (model.RootItem == null) continue;
                foreach (ModelItem item in model.RootItem.DescendantsAndSelf)
                    yield return item;
            }
        }

        /// <summary>
        /// Resolves the name through FindSetByName, so the first case-insensitive match anywhere in
        /// the folder tree is used. A search set re-runs its search against the current model,
        /// while an explicit set returns its stored items. A match that is a folder or any other
        /// non-set item throws the second error.
        /// </summary>
        public static ModelItemCollection ResolveNamedSet(Document doc, string name)
        {
            var saved = FindSetByName(doc.SelectionSets.RootItem, name);
            if (saved == null)
                throw new InvalidOperationException($"Set '{name}' not found");

            var sel = saved as SelectionSet;
            if (sel != null)
            {
                if (sel.HasSearch) return sel.Search.FindAll(doc, false);
                return new ModelItemCollection(sel.ExplicitModelItems);
            }
            throw new InvalidOperationException($"'{name}' is not a selection or search set");
        }

        /// <summary>
        /// Checks each child's name before descending into it, depth first. A folder whose name
        /// matches is therefore returned ahead of a same-named set inside it, and the first match
        /// wins. A null root gives null.
        /// </summary>
        public static SavedItem FindSetByName(GroupItem root, string name)
        {
            if (root == null) return null;
            foreach (SavedItem item in root.Children)
            {
                if (string.Equals(item.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return item;
                var group = item as GroupItem;
                if (group != null)
                {
                    var found = FindSetByName(group, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same walk as FindSetByName, but only SavedViewpoint nodes can match. Folders are always
        /// descended whatever their names.
        /// </summary>
        public static SavedViewpoint FindSavedViewpoint(GroupItem root, string name)
        {
            if (root == null) return null;
            foreach (SavedItem item in root.Children)
            {
                var vp = item as SavedViewpoint;
                if (vp != null && string.Equals(vp.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return vp;
                var group = item as GroupItem;
                if (group != null)
                {
                    var found = FindSavedViewpoint(group, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts from a "has this property" condition and narrows it by operator. The operator is
        /// trimmed and case-insensitive, so "startsWith" matches, and a null operator becomes ""
        /// and throws. Example: op "contains" with value "Duct" gives the wildcard "*Duct*".
        /// "equals" compares against a value parsed from the display string.
        /// </summary>
        public static SearchCondition BuildCondition(string category, string property, string op, string value)
        {
            var cond = SearchCondition.HasPropertyByDisplayName(category, property);
            switch ((op ?? "").Trim().ToLowerInvariant())
            {
                case "equals":
                case "=":
                    return cond.EqualValue(VariantData.FromDisplayString(value));
                case "contains":
                case "~":
                    return cond.DisplayStringWildcard("*" + value + "*");
                case "startswith":
                    return cond.DisplayStringWildcard(value + "*");
                case "endswith":
                    return cond.DisplayStringWildcard("*" + value);
                default:
                    throw new ArgumentException($"Unknown operator '{op}'. Use equals, contains, startsWith, endsWith.");
            }
        }

        /// <summary>
        /// Lazily yields clash tests found under root, recursing into folders. The continue means a
        /// test's own children are never searched, and a null root yields nothing.
        /// </summary>
        public static IEnumerable<Autodesk.Navisworks.Api.Clash.ClashTest> EnumerateClashTests(
            GroupItem root)
        {
            if (root == null) yield break;
            foreach (SavedItem item in root.Children)
            {
                var test = item as Autodesk.Navisworks.Api.Clash.ClashTest;
                if (test != null) { yield return test; continue; }
                var group = item as GroupItem;
                if (group != null)
                    foreach (var t in EnumerateClashTests(group)) yield return t;
            }
        }

        /// <summary>
        /// Adds one for each ClashResult reached, without looking inside results, and recurses
        /// through groups. The caller supplies the starting count.
        /// </summary>
        public static void CountClashResults(SavedItem item, ref int count)
        {
            if (item is Autodesk.Navisworks.Api.Clash.ClashResult) { count++; return; }
            var group = item as GroupItem;
            if (group != null)
                foreach (SavedItem child in group.Children)
                    CountClashResults(child, ref count);
        }

        /// <summary>
        /// Appends one anonymous record per result in tree order. Item names are null when an item
        /// is null.
        /// </summary>
        public static void CollectClashResults(SavedItem item, List<object> output)
        {
            var result = item as Autodesk.Navisworks.Api.Clash.ClashResult;
            if (result != null)
            {
                output.Add(new
                {
                    name = result.DisplayName,
                    status = result.Status.ToString(),
                    distance = result.Distance,
                    item1 = result.Item1 != null ? result.Item1.DisplayName : null,
                    item2 = result.Item2 != null ? result.Item2.DisplayName : null
                });
                return;
            }
            var group = item as GroupItem;
            if (group != null)
                foreach (SavedItem child in group.Children)
                    CollectClashResults(child, output);
        }

        /// <summary>
        /// Null or empty input defaults to Hard. Any other value is trimmed and case-insensitive,
        /// so a whitespace-only string trims to "" and throws.
        /// </summary>
        public static Autodesk.Navisworks.Api.Clash.ClashTestType ParseClashType(string s)
        {
            if (string.IsNullOrEmpty(s)) return Autodesk.Navisworks.Api.Clash.ClashTestType.Hard;
            switch (s.Trim().ToLowerInvariant())
            {
                case "hard": return Autodesk.Navisworks.Api.Clash.ClashTestType.Hard;
                case "clearance": return Autodesk.Navisworks.Api.Clash.ClashTestType.Clearance;
                case "duplicate": return Autodesk.Navisworks.Api.Clash.ClashTestType.Duplicate;
                default: throw new ArgumentException($"Unknown clash type '{s}'. Use Hard, Clearance, or Duplicate.");
            }
        }

        /// <summary>
        /// Calls visit with each result and the name of its nearest enclosing ClashResultGroup.
        /// Results outside any result group receive the group the caller passed in. The
        /// result-group test must come before the plain GroupItem test, or result groups would be
        /// walked without their name being passed down.
        /// </summary>
        public static void VisitClashResults(
            SavedItem item, string group, Action<Autodesk.Navisworks.Api.Clash.ClashResult, string> visit)
        {
            var result = item as Autodesk.Navisworks.Api.Clash.ClashResult;
            if (result != null) { visit(result, group); return; }

            var resultGroup = item as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
            if (resultGroup != null)
            {
                foreach (SavedItem child in ((GroupItem)resultGroup).Children)
                    VisitClashResults(child, resultGroup.DisplayName, visit);
                return;
            }

            var generic = item as GroupItem;
            if (generic != null)
                foreach (SavedItem child in generic.Children)
                    VisitClashResults(child, group, visit);
        }

        // Null-safe reflective access for properties whose types differ across API versions.
        public static object SafeGet(object obj, params string[] names)
        {
            // Tries the names in order and returns the first non-null value. A missing property, a
            // throwing getter or ambiguous lookup, or a null value each moves on to the next name,
            // and null comes back if none succeed.
            if (obj == null) return null;
            var t = obj.GetType();
            foreach (var n in names)
            {
                try
                {
                    var p = t.GetProperty(n);
                    if (p != null)
                    {
                        var v = p.GetValue(obj, null);
                        if (v != null) return v;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns the ToString of the first non-null value SafeGet finds, or null.
        /// </summary>
        public static string SafeGetString(object obj, params string[] names)
        {
            var v = SafeGet(obj, names);
            return v == null ? null : v.ToString();
        }

        /// <summary>
        /// Returns true only when the property exists, is writable and the setter completes. A null
        /// object, a wrong value type or a throwing setter all give false.
        /// </summary>
        public static bool SafeSet(object obj, string name, object value)
        {
            if (obj == null) return false;
            try
            {
                var p = obj.GetType().GetProperty(name);
                if (p != null && p.CanWrite) { p.SetValue(obj, value, null); return true; }
            }
            catch { }
            return false;
        }

        // A nested array of objects may arrive either as a JArray or as a plain sequence
        // whose elements are dictionaries or JObjects. Normalize both cases.
        public static List<Dictionary<string, object>> GetDictList(Dictionary<string, object> p, string key)
        {
            var result = new List<Dictionary<string, object>>();
            object raw;
            // A null dictionary, a missing key or a null value yields an empty list, never null.
            if (p == null || !p.TryGetValue(key, out raw) || raw == null) return result;
            // Only JObject elements of a JArray are kept; other tokens are dropped.
            var arr = raw as JArray;
            if (arr != null)
            {
                foreach (var token in arr)
                {
                    var obj = token as JObject;
                    if (obj != null) result.Add(obj.ToObject<Dictionary<string, object>>());
                }
                return result;
            }
            var seq = raw as System.Collections.IEnumerable;
            // Strings are excluded because a string is itself a sequence of characters. Elements
            // that are neither a dictionary nor a JObject are skipped.
            if (seq != null && !(raw is string))
            {
                foreach (var item in seq)
                {
                    var dict = item as Dictionary<string, object>;
                    if (dict != null) { result.Add(dict); continue; }
                    var obj = item as JObject;
                    if (obj != null) result.Add(obj.ToObject<Dictionary<string, object>>());
                }
            }
            return result;
        }

        /// <summary>
        /// A null value or a conversion that throws both give null.
        /// </summary>
        public static string SafeDisplayString(VariantData v)
        {
            if (v == null) return null;
            try { return v.ToDisplayString(); } catch { return null; }
        }

        // Clash statuses map to a closed set; anything unrecognized becomes "new".
        public static string MapClashStatus(string s)
        {
            // Matching is trimmed and case-insensitive, so "Reviewed " maps to "reviewed" and null
            // maps to "new".
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "active": return "active";
                case "reviewed": return "reviewed";
                case "approved": return "approved";
                case "resolved": return "resolved";
                default: return "new";
            }
        }

        /// <summary>
        /// Climbs to the topmost ancestor and returns its name. The guard allows at most 64 parent
        /// steps, so an item deeper than that returns the name of the ancestor 64 levels up. An
        /// item with no parent returns its own name.
        /// </summary>
        public static string GetSourceModel(ModelItem item)
        {
            if (item == null) return null;
            ModelItem cur = item;
            int guard = 0;
            while (cur.Parent != null && guard++ < 64) cur = cur.Parent;
            return cur.DisplayName;
        }

        // Structured element info: identity, class, level, source file, plus a handful of
        // salient one-level property values (no deep recursion — kept cheap and exportable).
        public static object BuildElementInfo(ModelItem item)
        {
            if (item == null) return null;

            string guid = null;
            // InstanceGuid is used when non-empty; otherwise the guid may later come from a "GUID"
            // property.
            try { if (item.InstanceGuid != Guid.Empty) guid = item.InstanceGuid.ToString(); } catch { }

            string level = null, source = null;
            var salient = new Dictionary<string, string>();
            // visited counts properties across all categories. Because it is incremented before
            // the check, the 150th property stops the loop unprocessed, so at most 149 are
            // examined.
            int visited = 0;

            // Single pass over this item's properties (categories, level, source, salient).
            try
            {
                foreach (PropertyCategory cat in item.PropertyCategories)
                {
                    if (visited >= 150) break;
                    string catName = cat.DisplayName ?? "";
                    foreach (DataProperty prop in cat.Properties)
                    {
                        visited++;
                        if (visited >= 150) break;
                        string propName = prop.DisplayName ?? "";

                        // The first Level, Layer, Base Level or Reference Level property sets
                        // level. The continue statements keep level, source and GUID properties
                        // out of the salient map.
                        if (level == null && (propName.Equals("Level", StringComparison.OrdinalIgnoreCase) ||
                            propName.Equals("Layer", StringComparison.OrdinalIgnoreCase) ||
                            propName.Equals("Base Level", StringComparison.OrdinalIgnoreCase) ||
                            propName.Equals("Reference Level", StringComparison.OrdinalIgnoreCase)))
                        {
                            level = SafeDisplayString(prop.Value);
                            continue;
                        }
                        if (source == null && propName.Equals("Source File", StringComparison.OrdinalIgnoreCase))
                        {
                            source = SafeDisplayString(prop.Value);
                            continue;
                        }
                        if (guid == null && propName.Equals("GUID", StringComparison.OrdinalIgnoreCase))
                        {
                            guid = SafeDisplayString(prop.Value);
                            continue;
                        }
                        // The salient map holds up to 16 non-empty values keyed
                        // "Category::Property", and a duplicate key keeps its first value. Once
                        // the map is full, the loop exits early only if level and source are both
                        // found.
                        if (salient.Count < 16)
                        {
                            string key = catName + "::" + propName;
                            if (!salient.ContainsKey(key))
                            {
                                string v = SafeDisplayString(prop.Value);
                                if (!string.IsNullOrEmpty(v)) salient[key] = v;
                            }
                        }
                        else if (level != null && source != null) break;
                    }
                }
            }
            catch { }

            // Level fallback: ascend the parent chain for an "Item" category carrying a
            // Layer or Level property. Bounded to 4 hops.
            if (level == null)
            {
                try
                {
                    ModelItem anc = item.Parent;
                    int hops = 0;
                    // hops++ < 4 admits four ancestors, from the parent up to the
                    // great-great-grandparent. Within each ancestor only the first category named
                    // "Item" is examined, because the break after it leaves the category loop
                    // whether or not level was found.
                    while (anc != null && level == null && hops++ < 4)
                    {
                        foreach (PropertyCategory ancCat in anc.PropertyCategories)
                        {
                            if ((ancCat.DisplayName ?? "").Equals("Item", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (DataProperty prop in ancCat.Properties)
                                {
                                    string pn = prop.DisplayName ?? "";
                                    if (pn.Equals("Layer", StringComparison.OrdinalIgnoreCase) ||
                                        pn.Equals("Level", StringComparison.OrdinalIgnoreCase))
                                    {
                                        level = SafeDisplayString(prop.Value);
                                        if (level != null) break;
                                    }
                                }
                                break;
                            }
                        }
                        anc = anc.Parent;
                    }
                }
                catch { }
            }
            // Without a Source File property, the topmost ancestor's name stands in as the source.
            if (source == null) source = GetSourceModel(item);

            // className prefers the reflectively read ClassDisplayName and falls back to
            // ClassName.
            return new
            {
                guid = guid,
                name = item.DisplayName,
                className = SafeGetString(item, "ClassDisplayName") ?? item.ClassName,
                internalClass = item.ClassName,
                level = level,
                sourceModel = source,
                properties = salient
            };
        }

        // Normalize a clash result into a plain, exportable record. Version-dependent
        // accessors are reflective and null-guarded so one missing API member cannot lose the whole clash.
        public static object BuildClashRecord(
            Autodesk.Navisworks.Api.Clash.ClashResult r, string testName, string groupName)
        {
            object point = null;
            // clashPoint is set only when Center exists, its X, Y and Z are all non-null, and each
            // converts to double. Any failure leaves it null.
            var center = SafeGet(r, "Center");
            if (center != null)
            {
                var x = SafeGet(center, "X");
                var y = SafeGet(center, "Y");
                var z = SafeGet(center, "Z");
                if (x != null && y != null && z != null)
                {
                    try { point = new { x = Convert.ToDouble(x), y = Convert.ToDouble(y), z = Convert.ToDouble(z) }; }
                    catch { }
                }
            }

            double? distance = null;
            // Nullable, so a throwing Distance getter yields null instead of aborting the record.
            try { distance = r.Distance; } catch { }

            var priority = SafeGetString(r, "Priority");

            // Status is read reflectively and normalized, so a missing Status becomes "new". type
            // tries ResultType, then Type. gridLocation tries GridLocation, then
            // GridIntersection's DisplayName. A null item gives a null element entry.
            return new
            {
                id = SafeGetString(r, "Guid"),
                name = r.DisplayName,
                status = MapClashStatus(SafeGetString(r, "Status")),
                sourceTest = testName,
                group = groupName,
                type = SafeGetString(r, "ResultType") ?? SafeGetString(r, "Type"),
                distance = distance,
                gridLocation = SafeGetString(r, "GridLocation") ??
                               SafeGetString(SafeGet(r, "GridIntersection"), "DisplayName"),
                priority = priority,
                clashPoint = point,
                item1 = BuildElementInfo(r.Item1),
                item2 = BuildElementInfo(r.Item2)
            };
        }

        /// <summary>
        /// Returns the default when the dictionary is null, the key is absent or the value is null;
        /// otherwise returns the value's ToString.
        /// </summary>
        public static string GetString(Dictionary<string, object> p, string key, string def = null)
        {
            object v;
            if (p == null || !p.TryGetValue(key, out v) || v == null) return def;
            return v.ToString();
        }

        /// <summary>
        /// JSON numbers may arrive as double or long and are narrowed by cast, so a double like 2.9
        /// becomes 2. Other values are parsed as invariant-culture integer text, and "2.5" falls
        /// back to the default.
        /// </summary>
        public static int GetInt(Dictionary<string, object> p, string key, int def = 0)
        {
            object v;
            if (p == null || !p.TryGetValue(key, out v) || v == null) return def;
            if (v is double) return (int)(double)v;
            if (v is long) return (int)(long)v;
            if (v is int) return (int)v;
            int n;
            return int.TryParse(v.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : def;
        }

        /// <summary>
        /// Text is parsed with the invariant culture, so "1.5" reads the same on any locale.
        /// Unparseable text gives the default.
        /// </summary>
        public static double GetDouble(Dictionary<string, object> p, string key, double def = 0.0)
        {
            object v;
            if (p == null || !p.TryGetValue(key, out v) || v == null) return def;
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            double d;
            return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? d : def;
        }

        /// <summary>
        /// Accepts a real bool or "true"/"false" text in any case. Numbers such as 1 give the
        /// default.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> p, string key, bool def = false)
        {
            object v;
            if (p == null || !p.TryGetValue(key, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            bool b;
            return bool.TryParse(v.ToString(), out b) ? b : def;
        }

        /// <summary>
        /// Bounds a value to [0, 1]; for example 1.2 becomes 1 and -0.3 becomes 0.
        /// </summary>
        public static double Clamp01(double x)
        {
            if (x < 0) return 0;
            if (x > 1) return 1;
            return x;
        }

        /// <summary>
        /// Returns the first test anywhere under the tests root whose name matches
        /// case-insensitively, or null.
        /// </summary>
        public static Autodesk.Navisworks.Api.Clash.ClashTest FindClashTestByName(
            Autodesk.Navisworks.Api.Clash.DocumentClash dc, string name)
        {
            foreach (var test in EnumerateClashTests(dc.TestsData.Value.TestsRoot))
                if (string.Equals(test.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return test;
            return null;
        }
    }
}
