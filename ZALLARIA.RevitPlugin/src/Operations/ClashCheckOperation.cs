/*
 * Finds hard clashes between two category sets. A nested loop over element bounding boxes picks
 * candidate pairs, and Revit's boolean intersection of their coarse solids measures how much
 * volume each pair shares. Set A always comes from the active document. Set B can come from a
 * loaded link, in which case its boxes and solids are moved by the link's total transform into
 * host coordinates. Candidates stop at a fixed cap, solids are cached per element and per side,
 * and failing booleans are counted instead of raised. Overlaps are converted from cubic feet to
 * cubic metres, sorted largest first and trimmed to the requested sample size.
 */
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
        /// Factor applied to the cubic-foot volumes of Revit solids to get cubic metres; for
        /// example, 10 ft³ becomes 0.283168 m³.
        /// </summary>
        const double Ft3ToM3 = 0.0283168;      // 1 ft³ ≈ 0.0283168 m³
        /// <summary>
        /// Limit on candidate pairs. Once it is reached, box testing stops, later elements of set A
        /// are never examined, and the result sets candidates_capped.
        /// </summary>
        const int CandidateCap = 8000;

        /// <summary>
        /// Set A used when categories_a is absent or none of its names map to a valid category.
        /// </summary>
        static readonly Autodesk.Revit.DB.BuiltInCategory[] DefaultA = { Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves, Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves, Autodesk.Revit.DB.BuiltInCategory.OST_CableTray, Autodesk.Revit.DB.BuiltInCategory.OST_Conduit };
        /// <summary>
        /// Set B used under the same fallback rule for categories_b.
        /// </summary>
        static readonly Autodesk.Revit.DB.BuiltInCategory[] DefaultB = { Autodesk.Revit.DB.BuiltInCategory.OST_Walls, Autodesk.Revit.DB.BuiltInCategory.OST_Floors, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming, Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns };

        /// <summary>
        /// Set A (default MEP runs) from the active document against set B (default walls, floors,
        /// structure), from the same document or from a named link. Boxes pick candidate pairs, then
        /// the solids' intersection volume decides the clash.
        /// </summary>
        public object Execute(Autodesk.Revit.UI.UIApplication app, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var catsA = ResolveCats(ParameterHelpers.GetStringList(parameters, "categories_a"), DefaultA);
            var catsB = ResolveCats(ParameterHelpers.GetStringList(parameters, "categories_b"), DefaultB);
            var linkArg = ParameterHelpers.GetString(parameters, "link", null);
            var minVolumeM3 = ParameterHelpers.GetDouble(parameters, "min_volume_m3", 0);
            var maxResults = ParameterHelpers.GetInt(parameters, "max_results", 50);

            // Set B is the host's own unless a link is named; link geometry is moved into host space.
            var docB = doc; Revit.Transform tB = null; string linkName = null;
            if (!string.IsNullOrEmpty(linkArg))
            {
                // A link that cannot be found and a link with no loaded document both end early
                // with an error that lists the loaded link names.
                var link = LinkUtil.Resolve(doc, linkArg);
                if (link == null) return new { error = "No Revit link found.", available = LinkUtil.LoadedLinkNames(doc) };
                docB = link.GetLinkDocument();
                if (docB == null) return new { error = $"Link '{link.Name}' is not loaded.", available = LinkUtil.LoadedLinkNames(doc) };
                // The total transform maps link coordinates into host coordinates. In the
                // same-document case tB stays null, and both TransformBox and CollectSolids treat
                // null as no change.
                tB = link.GetTotalTransform();
                // A non-null linkName later turns off the same-document dedupe, because ids from
                // two documents can be equal without being the same element.
                linkName = link.Name;
            }

            var elsA = Collect(doc, catsA);
            var elsB = Collect(docB, catsB);
            // Set B's boxes are computed once, in host space, and stay index-aligned with elsB, so
            // boxesB[j] belongs to elsB[j]. An element with no box gets null and is skipped in the
            // loop.
            var boxesB = elsB.Select(e => TransformBox(e.get_BoundingBox(null), tB)).ToList();

            // Candidate pairs by box overlap. Within one document an element never clashes with
            // itself, and a pair met from both sides (categories in both sets) is kept once.
            var candidates = new System.Collections.Generic.List<(Revit.Element a, Revit.Element b)>();
            // Pairs are stored with the ordinally smaller id first, so (x,y) and (y,x) give one
            // key. For ids "12" and "7", CompareOrdinal puts "12" first, so both orders store
            // ("12","7").
            var seen = new System.Collections.Generic.HashSet<(string, string)>();
            bool capped = false;
            foreach (var a in elsA)
            {
                var ba = a.get_BoundingBox(null);
                if (ba == null) continue;
                // The !capped test stops this inner loop at the cap, and the break after it stops
                // the outer loop.
                for (int j = 0; j < elsB.Count && !capped; j++)
                {
                    var b = elsB[j];
                    if (boxesB[j] == null || !BoxesIntersect(ba, boxesB[j])) continue;
                    if (linkName == null)
                    {
                        var ia = RevitCompat.IdStr(a.Id); var ib = RevitCompat.IdStr(b.Id);
                        // Skips an element paired with itself and any pair already met from the
                        // other side, which happens when a category is in both sets.
                        if (ia == ib || !seen.Add(string.CompareOrdinal(ia, ib) < 0 ? (ia, ib) : (ib, ia))) continue;
                    }
                    candidates.Add((a, b));
                    // The flag is set right after adding, so the list ends at exactly CandidateCap
                    // entries.
                    capped = candidates.Count >= CandidateCap;
                }
                if (capped) break;
            }

            // Solid intersection of each candidate; one cache per side, each with its own transform.
            var cacheA = new System.Collections.Generic.Dictionary<Revit.ElementId, System.Collections.Generic.List<Revit.Solid>>();
            // Each side keeps its own cache because a host id and a link id can be equal, and B's
            // solids carry the link transform.
            var cacheB = new System.Collections.Generic.Dictionary<Revit.ElementId, System.Collections.Generic.List<Revit.Solid>>();
            var clashes = new System.Collections.Generic.List<(Revit.Element a, Revit.Element b, double m3)>();
            // Counts failing solid pairs, not element pairs, so one element pair can add several
            // failures.
            int failed = 0;
            foreach (var (a, b) in candidates)
            {
                double ft3 = 0;
                foreach (var sa in Cached(cacheA, a, null))
                    foreach (var sb in Cached(cacheB, b, tB))
                    {
                        // Revit's boolean can throw on awkward geometry; such a pair is counted, not fatal.
                        try { ft3 += Revit.BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, Revit.BooleanOperationsType.Intersect)?.Volume ?? 0; }
                        catch { failed++; }
                    }
                // The 1e-9 floor drops pairs whose boxes overlap but whose solids only touch. With
                // the default min_volume_m3 of 0, any positive overlap is kept; for example, 2 ft³
                // is 0.0566 m³, which passes a minimum of 0.05.
                if (ft3 > 1e-9 && ft3 * Ft3ToM3 >= minVolumeM3) clashes.Add((a, b, ft3 * Ft3ToM3));
            }

            // Sorted largest first so the Take(maxResults) sample holds the biggest overlaps;
            // clash_count and total_overlap_m3 still cover every clash.
            var ordered = clashes.OrderByDescending(c => c.m3).ToList();
            return new System.Collections.Generic.Dictionary<string, object>
            {
                ["categories_a"] = catsA.Select(c => c.ToString()).ToList(),
                ["categories_b"] = catsB.Select(c => c.ToString()).ToList(),
                ["link"] = linkName,
                ["elements_a"] = elsA.Count,
                ["elements_b"] = elsB.Count,
                ["candidate_pairs"] = candidates.Count,
                ["candidates_capped"] = capped,
                ["clash_count"] = clashes.Count,
                ["total_overlap_m3"] = System.Math.Round(clashes.Sum(c => c.m3), 4),
                ["boolean_failures"] = failed,
                ["clashes"] = ordered.Take(maxResults).Select(c => new
                {
                    element_a_id = RevitCompat.IdStr(c.a.Id), element_a_name = c.a.Name, element_a_category = c.a.Category?.Name,
                    element_b_id = RevitCompat.IdStr(c.b.Id), element_b_name = c.b.Name, element_b_category = c.b.Category?.Name,
                    overlap_m3 = System.Math.Round(c.m3, 4)
                }).ToList(),
                ["sample_truncated"] = clashes.Count > maxResults
            };
        }

        static System.Collections.Generic.List<Autodesk.Revit.DB.BuiltInCategory> ResolveCats(System.Collections.Generic.List<string> names, Autodesk.Revit.DB.BuiltInCategory[] defaults)
        {
            // A missing or empty list gives the defaults. Unmapped names (INVALID) are dropped,
            // and if none map at all the defaults are used, so a list of only unknown names checks
            // the default categories.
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
            // Keeps elements in any of the listed categories and drops element types, so only
            // placed elements are compared.
            return new Autodesk.Revit.DB.FilteredElementCollector(d)
                .WherePasses(new Autodesk.Revit.DB.ElementMulticategoryFilter(cats))
                .WhereElementIsNotElementType()
                .ToList();
        }

        static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> Cached(System.Collections.Generic.Dictionary<Autodesk.Revit.DB.ElementId, System.Collections.Generic.List<Autodesk.Revit.DB.Solid>> cache, Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Transform t)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.Solid> sc;
            // The cache is keyed by ElementId alone and the transform is not part of the key, so
            // each cache must always be used with one transform, as Execute does.
            if (cache.TryGetValue(e.Id, out sc)) return sc;
            sc = GetSolids(e, t);
            cache[e.Id] = sc;
            return sc;
        }

        static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> GetSolids(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Transform t)
        {
            var outList = new System.Collections.Generic.List<Autodesk.Revit.DB.Solid>();
            // Geometry is read at coarse detail without references or hidden objects, so clashes
            // are measured on the coarse representation.
            var geoOpts = new Autodesk.Revit.DB.Options { ComputeReferences = false, DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Coarse, IncludeNonVisibleObjects = false };
            var geo = e.get_Geometry(geoOpts);
            // Null geometry yields an empty list, so the element adds no volume to any pair.
            if (geo == null) return outList;
            CollectSolids(geo, t, outList);
            return outList;
        }

        static void CollectSolids(Autodesk.Revit.DB.GeometryElement geo, Autodesk.Revit.DB.Transform t, System.Collections.Generic.List<Autodesk.Revit.DB.Solid> outList)
        {
            foreach (var obj in geo)
            {
                var s = obj as Autodesk.Revit.DB.Solid;
                // Near-zero-volume solids are skipped. Kept solids are copied through the
                // transform when one is given, otherwise added as they are.
                if (s != null && s.Volume > 1e-9) { outList.Add(t != null ? Autodesk.Revit.DB.SolidUtils.CreateTransformed(s, t) : s); continue; }
                var gi = obj as Autodesk.Revit.DB.GeometryInstance;
                // Family geometry is nested in GeometryInstance objects. GetInstanceGeometry
                // returns it placed in model coordinates, and the recursion handles deeper nesting
                // with the same t.
                if (gi != null) CollectSolids(gi.GetInstanceGeometry(), t, outList);
            }
        }

        /// <summary>Transform the box's 8 corners and take their axis-aligned bounds.</summary>
        static Autodesk.Revit.DB.BoundingBoxXYZ TransformBox(Autodesk.Revit.DB.BoundingBoxXYZ bb, Autodesk.Revit.DB.Transform t)
        {
            // A null box is passed through so the caller skips that element, and a null transform
            // returns the box unchanged.
            if (bb == null) return null;
            if (t == null) return bb;
            // All eight corners are transformed because a rotation moves the extremes; for
            // example, a 10 by 2 box rotated 90° about Z spans 2 by 10.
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
            // The axis-aligned bounds of the rotated corners can be larger than the rotated box,
            // which may admit extra candidates that the solid intersection then rejects.
            return new Autodesk.Revit.DB.BoundingBoxXYZ
            {
                Min = new Autodesk.Revit.DB.XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                Max = new Autodesk.Revit.DB.XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
            };
        }

        /// <summary>
        /// Uses &lt;= and &gt;=, so boxes that only touch on a face count as overlapping; the
        /// volume floor in Execute drops such pairs.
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
