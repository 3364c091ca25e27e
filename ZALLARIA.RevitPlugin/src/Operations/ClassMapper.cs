/*
 * Maps a small set of collection names to Revit API element classes for class-based queries. It
 * returns null when the name is null, empty or unknown.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZALLARIA.RevitPlugin.Operations
{
    public static class ClassMapper
    {
        private static readonly Dictionary<string, Type> _map = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Levels"] = typeof(Level),
            ["Grids"] = typeof(Grid),
            ["Rooms"] = typeof(SpatialElement),
            ["Sheets"] = typeof(ViewSheet),
            ["Views"] = typeof(View),
            ["Materials"] = typeof(Material),
            ["Family Types"] = typeof(FamilySymbol),
            ["Families"] = typeof(Family),
            ["Linked Models"] = typeof(RevitLinkType),
            ["Link Instances"] = typeof(RevitLinkInstance),
        };

        public static Type Map(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unlike CategoryMapper.Map, the name is neither trimmed nor singularized, so "
            // Levels" or "Level" returns null. Matching still ignores case.
            return _map.TryGetValue(name, out var type) ? type : null;
        }
    }
}
