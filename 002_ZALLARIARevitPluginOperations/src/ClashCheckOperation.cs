using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Revit = Autodesk.Revit.DB;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>Hard (intersecting) clash check between element categories.</summary>
    public class ClashCheckOperation : IRevitOperation
    {
        /// <summary>
        /// 1 ft³ is about 0.0283168 m³, so a 10 ft³ overlap is about 0.283 m³.
        /// </summary>
        const double Ft3ToM3 = 0.0283168;      // 1 ft³ ≈ 0.0283168 m³
        const int CandidateCap = 8000;

        /// <summary>
        /// A null or empty list, or one where every name maps to INVALID, falls back to the
        /// defaults. A mistyped name never empties the category set; unknown names are just
        /// dropped.
        /// </summary>
        static System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> ResolveCats(System.Collections.Generic.List<string> names, Autodesk.Revit.DB.BuiltInCategory[] defaults)
        {
            if (names == null || names.Count == 0) return defaults.ToList();
            var outList = new System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory>();
            foreach (var n in names)
            {
                var c = CategoryMapper.Map(n);
                if (c != Autodesk.Revit.DB.BuiltInCategory.INVALID) outList.Add(c);
            }
            return outList.Count > 0 ? outList : defaults.ToList();
        }

        /// <summary>Collect the non-type elements of the given categories.</summary>
        static System.Collections.Generic.List<Autodesk.Revit.DB.Element> Collect(Autodesk.Revit.DB.Document d, System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> cats)
        {
            return new Autodesk.Revit.DB.FilteredElementCollector(d)
                .WherePasses(new Autodesk.Revit.DB.ElementMulticategoryFilter(cats))
                .WhereElementIsNotElementType()
                .ToList();
        }

        /// <summary>
        /// The cache key is the element id only, so the transform given on the first call for an
        /// element is baked into every later result. Use one transform per element for each cache.
        /// </summary>
        static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> Cached(System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, System.Collections.Generic.List<Autodesk.Revit.DB.Solid>> cache, Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Transform t)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.Solid> sc;
            if (cache.TryGetValue(e.Id, out sc)) return sc;
            sc = GetSolids(e, t);
            cache[e.Id] = sc;
            return sc;
        }

        static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> GetSolids(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Transform t)
        {
            var outList = new System.Collections.Generic.List<Autodesk.Revit.DB.Solid>();
            // Intersection tests need no references. Coarse detail and no hidden objects keep the
            // extracted solids smaller.
            var geoOpts = new Autodesk.Revit.DB.Options { ComputeReferences = false, DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse, IncludeNonVisibleObjects = false };
            var geo = e.get_Geometry(geoOpts);
            if (geo == null) return outList;
            CollectSolids(geo, t, outList);
            return outList;
        }

        static void CollectSolids(Autodesk.Revit.DB.GeometryElement geo, Autodesk.Revit.DB.Transform t, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> outList)
        {
            foreach (var obj in geo)
            {
                var s = obj as Autodesk.Revit.DB.Solid;
                // Zero-volume solids from get_Geometry are skipped. A null transform keeps the
                // solid as returned rather than a copy.
                if (s != null && s.Volume > 1e-9) { outList.Add(t != null ? Autodesk.Revit.DB.SolidUtils.CreateTransformed(s, t) : s); continue; }
                var gi = obj as Autodesk.Revit.DB.GeometryInstance;
                // Family geometry comes wrapped in instances, possibly nested, so recursion is
                // needed to reach the solids.
                if (gi != null) CollectSolids(gi.GetInstanceGeometry(), t, outList);
            }
        }

        /// <summary>Transform the box's 8 corners and take their axis-aligned bounds.</summary>
        static Autodesk.Revit.DB.BoundingBoxXYZ TransformBox(Autodesk.Revit.DB.BoundingBoxXYZ bb, Autodesk.Revit.DB.Transform t)
        {
            if (bb == null) return null;
            // A null transform returns the same box instance, not a copy.
            if (t == null) return bb;
            // All eight corners are needed because a rotation moves the extremes off Min/Max. A
            // unit square turned 45° has a bounding width of about 1.414.
            var corners = new[]
            {
                new Autodesk.Revit.DB.XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new Autodesk.Revit.DB.XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new Autodesk.Revit.DB.XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
                new Autodesk.Revit.DB.XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
                new Autodesk.Revit.DB.XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new Autodesk.Revit.DB.XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new Autodesk.Revit.DB.XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z),
                new Autodesk.Revit.DB.XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            }.Select(p => t.OfPoint(p)).ToList();
            return new Autodesk.Revit.DB.BoundingBoxXYZ
            {
                Min = new Autodesk.Revit.DB.XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                Max = new Autodesk.Revit.DB.XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
            };
        }

        /// <summary>
        /// The comparisons are inclusive, so boxes that only touch on a face count as overlapping.
        /// Both boxes must be in the same coordinate space.
        /// </summary>
        static bool BoxesIntersect(Autodesk.Revit.DB.BoundingBoxXYZ a, Autodesk.Revit.DB.BoundingBoxXYZ b)
        {
            // AABB overlap test.
            return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
                   a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
                   a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
        }
    }
}
