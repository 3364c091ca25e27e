using Autodesk.Revit.DB;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>
    /// Shared constants and lookup helpers for the operations.
    ///
    /// Every tool follows the same contract:
    ///   • default is a read-only preview (commit: false)
    ///   • commit: true runs the real transaction
    /// </summary>
    public static class OperationHelpers
    {
        /// <summary>
        /// Deletion refuses more matched elements than this unless allow_large is true. A batch of
        /// exactly 500 is allowed.
        /// </summary>
        public const int LargeOperationThreshold = 500;
        public const string ModePreview = "preview";
        public const string ModeCommitted = "committed";

        /// <summary>Parse a decimal element-id string to an ElementId.</summary>
        public static ElementId ParseId(string idStr)
        {
            // Empty, non-numeric or out-of-int-range text yields InvalidElementId instead of
            // throwing, for example "abc" or "99999999999".
            if (!string.IsNullOrEmpty(idStr) && int.TryParse(idStr, out int n))
                return RevitCompat.MakeId(n);
            return ElementId.InvalidElementId;
        }

        /// <summary>Resolve a level by name (case-insensitive), or null.</summary>
        public static Level ResolveLevel(Document doc, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The match is the first level in collector order. A missing level gives null, and the
            // caller must handle it.
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>()
                .FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolve a loadable family type for family-instance placement. Matches
        /// on family + type name exactly, falling back to a case-insensitive
        /// substring match on both.
        /// </summary>
        public static FamilySymbol ResolveFamilySymbol(Document doc, string familyName, string typeName)
        {
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();

            // An empty family or type name acts as a wildcard. With both empty, the first symbol
            // found is returned.
            var exact = symbols.FirstOrDefault(fs =>
                (string.IsNullOrEmpty(familyName)
                    || string.Equals(fs.FamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(typeName)
                    || string.Equals(fs.Name, typeName, StringComparison.OrdinalIgnoreCase)));
            if (exact != null) return exact;

            // The fallback matches substrings, so family "Desk" matches "Office Desk". It runs
            // only when no exact match exists.
            return symbols.FirstOrDefault(fs =>
                (string.IsNullOrEmpty(familyName)
                    || fs.FamilyName.IndexOf(familyName ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                && (string.IsNullOrEmpty(typeName)
                    || fs.Name.IndexOf(typeName ?? "", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>Resolve an ElementType (wall/floor/ceiling/roof type, etc.).</summary>
        public static ElementType ResolveType(Document doc, string category, string typeName)
        {
            // An unknown category maps to INVALID, and the search then spans every ElementType in
            // the model.
            BuiltInCategory bic = CategoryMapper.Map(category);
            var collector = new FilteredElementCollector(doc).OfClass(typeof(ElementType));
            if (bic != BuiltInCategory.INVALID)
                collector = collector.OfCategory(bic);
            var types = collector.Cast<ElementType>().ToList();

            // A null typeName fails the exact match but matches every name in the substring
            // fallback, so the first type found is returned.
            return types.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => t.Name.IndexOf(typeName ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>List the names of the available types of a category, for error hints.</summary>
        public static List<string> AvailableTypeNames(Document doc, string category)
        {
            BuiltInCategory bic = CategoryMapper.Map(category);
            var collector = new FilteredElementCollector(doc).OfClass(typeof(ElementType));
            if (bic != BuiltInCategory.INVALID)
                collector = collector.OfCategory(bic);
            // Names are de-duplicated and sorted so error hints are stable and readable.
            return collector.Cast<ElementType>().Select(t => t.Name).Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>Pick a ViewFamilyType of the given family, preferring an exact name match.</summary>
        public static ViewFamilyType ResolveViewFamilyType(Document doc, ViewFamily family, string name = null)
        {
            var matches = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .Where(v => v.ViewFamily == family)
                .ToList();

            // With no name, or no match for it, this falls back to the first type of the family.
            // It returns null when the family has none.
            if (!string.IsNullOrEmpty(name))
            {
                var byName = matches.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }
            return matches.FirstOrDefault();
        }

        /// <summary>Resolve a view by name or element id (templates excluded by default).</summary>
        public static View ResolveView(Document doc, string nameOrId, bool allowTemplates = false)
        {
            if (string.IsNullOrEmpty(nameOrId)) return null;
            var views = new FilteredElementCollector(doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => allowTemplates || !v.IsTemplate)
                .ToList();

            // Numeric text is tried as an id first. A view named "123" is reached by name only
            // when no view has id 123.
            if (int.TryParse(nameOrId, out int n))
            {
                var byId = views.FirstOrDefault(v => RevitCompat.IdStr(v.Id) == nameOrId);
                if (byId != null) return byId;
            }
            return views.FirstOrDefault(v => string.Equals(v.Name, nameOrId, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => v.Name.IndexOf(nameOrId, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>First solid fill pattern in the model.</summary>
        public static FillPatternElement FindSolidFill(Document doc)
        {
            // Returns null when the model has no solid fill pattern.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fp => fp.GetFillPattern() != null && fp.GetFillPattern().IsSolidFill);
        }

        /// <summary>
        /// A representative point for an element. Falls back through
        /// location point → curve midpoint → bounding-box centre.
        /// </summary>
        public static XYZ AnchorPoint(Element e)
        {
            if (e.Location is LocationPoint lp) return lp.Point;
            // Normalized parameter 0.5 gives the midpoint of the curve's parameter range.
            if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            // A null view requests the model bounding box.
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb != null) return (bb.Min + bb.Max) * 0.5;
            // With no location and no bounding box, the origin is returned, and callers can't tell
            // that apart from a real point at 0,0,0.
            return XYZ.Zero;
        }
    }
}
