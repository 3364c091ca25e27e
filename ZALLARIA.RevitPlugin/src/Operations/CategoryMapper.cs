/*
 * Resolves free-form category names, such as those arriving in operation parameters, to Revit
 * BuiltInCategory values through one fixed, case-insensitive lookup table. Map tries the name as
 * given, then with one trailing "s" removed, then with one "s" added, and returns
 * BuiltInCategory.INVALID when none of these match. Callers must check for INVALID because no
 * exception is thrown. KnownNames reads the same table and lists one name for each distinct
 * category.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZALLARIA.RevitPlugin.Operations
{
    public static class CategoryMapper
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "doors", "DOORS" and "Doors" all hit the same
        /// entry. Several keys share one category; for example, Floors, Floor, Slab and Slabs all
        /// give OST_Floors. Index initializers assign through the indexer, so a repeated key, even
        /// one differing only in case, silently replaces the earlier value.
        /// </summary>
        private static readonly Dictionary<string, BuiltInCategory> _map = new(StringComparer.OrdinalIgnoreCase)
        {
            // Architectural
            ["Doors"] = BuiltInCategory.OST_Doors,
            ["Windows"] = BuiltInCategory.OST_Windows,
            ["Walls"] = BuiltInCategory.OST_Walls,
            ["Floors"] = BuiltInCategory.OST_Floors,
            ["Ceilings"] = BuiltInCategory.OST_Ceilings,
            ["Roofs"] = BuiltInCategory.OST_Roofs,
            ["Rooms"] = BuiltInCategory.OST_Rooms,
            ["Stairs"] = BuiltInCategory.OST_Stairs,
            ["Railings"] = BuiltInCategory.OST_StairsRailing,
            ["Columns"] = BuiltInCategory.OST_Columns,
            ["Structural Columns"] = BuiltInCategory.OST_StructuralColumns,
            ["Structural Framing"] = BuiltInCategory.OST_StructuralFraming,
            ["Curtain Walls"] = BuiltInCategory.OST_CurtainWallPanels,
            ["Generic Models"] = BuiltInCategory.OST_GenericModel,

            // MEP
            ["Mechanical Equipment"] = BuiltInCategory.OST_MechanicalEquipment,
            ["Ducts"] = BuiltInCategory.OST_DuctCurves,
            ["Pipes"] = BuiltInCategory.OST_PipeCurves,
            ["Cable Trays"] = BuiltInCategory.OST_CableTray,
            ["Conduits"] = BuiltInCategory.OST_Conduit,
            ["Electrical Equipment"] = BuiltInCategory.OST_ElectricalEquipment,
            ["Electrical Fixtures"] = BuiltInCategory.OST_ElectricalFixtures,
            ["Plumbing Fixtures"] = BuiltInCategory.OST_PlumbingFixtures,
            ["Sprinklers"] = BuiltInCategory.OST_Sprinklers,

            // Furniture & Equipment
            ["Furniture"] = BuiltInCategory.OST_Furniture,
            ["Casework"] = BuiltInCategory.OST_Casework,

            // Annotations & Views
            ["Grids"] = BuiltInCategory.OST_Grids,
            ["Levels"] = BuiltInCategory.OST_Levels,

            // Additional
            ["Lighting Fixtures"] = BuiltInCategory.OST_LightingFixtures,
            ["Specialty Equipment"] = BuiltInCategory.OST_SpecialityEquipment,
            ["Parking"] = BuiltInCategory.OST_Parking,
            ["Site"] = BuiltInCategory.OST_Site,
            ["Topography"] = BuiltInCategory.OST_Topography,
            ["Areas"] = BuiltInCategory.OST_Areas,
            ["Mass"] = BuiltInCategory.OST_Mass,
            ["Structural Foundations"] = BuiltInCategory.OST_StructuralFoundation,

            // Singular aliases — accept both forms. Trailing-"s" stripping below
            // is a fallback for anything missed.
            ["Door"] = BuiltInCategory.OST_Doors,
            ["Window"] = BuiltInCategory.OST_Windows,
            ["Wall"] = BuiltInCategory.OST_Walls,
            ["Floor"] = BuiltInCategory.OST_Floors,
            ["Slab"] = BuiltInCategory.OST_Floors,
            ["Slabs"] = BuiltInCategory.OST_Floors,
            ["Ceiling"] = BuiltInCategory.OST_Ceilings,
            ["Roof"] = BuiltInCategory.OST_Roofs,
            ["Room"] = BuiltInCategory.OST_Rooms,
            ["Column"] = BuiltInCategory.OST_Columns,
            ["Beam"] = BuiltInCategory.OST_StructuralFraming,
            ["Beams"] = BuiltInCategory.OST_StructuralFraming,
            ["Foundation"] = BuiltInCategory.OST_StructuralFoundation,
            ["Foundations"] = BuiltInCategory.OST_StructuralFoundation,
            ["Duct"] = BuiltInCategory.OST_DuctCurves,
            ["Pipe"] = BuiltInCategory.OST_PipeCurves,
            ["Conduit"] = BuiltInCategory.OST_Conduit,
            ["Cable Tray"] = BuiltInCategory.OST_CableTray,
            ["Grid"] = BuiltInCategory.OST_Grids,
            ["Level"] = BuiltInCategory.OST_Levels,
            ["Generic Model"] = BuiltInCategory.OST_GenericModel,
            ["Light"] = BuiltInCategory.OST_LightingFixtures,
            ["Lights"] = BuiltInCategory.OST_LightingFixtures,
        };

        /// <summary>
        /// Maps a name (case-insensitive, plural or singular) to a Revit
        /// BuiltInCategory. The two-step "trim trailing s" is a fallback for
        /// anything not explicitly aliased above.
        /// </summary>
        public static BuiltInCategory Map(string name)
        {
            // Null and empty input both give INVALID. A whitespace-only name passes this check,
            // trims to "", and still ends at INVALID because neither "" nor "s" is a key.
            if (string.IsNullOrEmpty(name))
                return BuiltInCategory.INVALID;

            // Surrounding whitespace is ignored, so " Walls " matches "Walls". Inner spacing must
            // match exactly, so "CableTrays" finds nothing.
            string n = name.Trim();
            if (_map.TryGetValue(n, out var cat)) return cat;
            // EndsWith is case-sensitive here, so only a lowercase trailing "s" is stripped.
            // "Parkings" becomes "Parking" and yields OST_Parking. "PARKINGS" fails the first
            // lookup, skips this step, and "PARKINGSs" also misses, so it returns INVALID.
            if (n.EndsWith("s") && _map.TryGetValue(n.Substring(0, n.Length - 1), out cat)) return cat;
            // This lets singular input reach plural-only keys. "Curtain Wall" has no key, so
            // "Curtain Walls" is tried and yields OST_CurtainWallPanels. Likewise, "Railing" gives
            // OST_StairsRailing and "Stair" gives OST_Stairs.
            if (_map.TryGetValue(n + "s", out cat)) return cat;
            return BuiltInCategory.INVALID;
        }

        /// <summary>
        /// Each call builds and returns a new list. Which alias represents a category depends on
        /// which of its keys the dictionary enumerates first.
        /// </summary>
        public static IEnumerable<string> KnownNames()
        {
            // Aliases (Door + Doors) both point at OST_Doors — emit only the
            // first name per category so callers can iterate unique categories.
            var seen = new HashSet<BuiltInCategory>();
            var names = new List<string>();
            foreach (var kv in _map)
            {
                // HashSet.Add returns false for a category already seen, so any later alias for it
                // is skipped.
                if (seen.Add(kv.Value)) names.Add(kv.Key);
            }
            // Sorting ignores case to match the table's comparer, so the list is alphabetical
            // rather than grouped the way the table is.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }
}
