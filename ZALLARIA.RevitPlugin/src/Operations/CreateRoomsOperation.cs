/*
 * Builds rooms, floors and element transforms in the active Revit document from a parameter
 * dictionary with millimetre lengths. Each operation resolves its inputs first and returns an
 * error object or a preview when 'commit' is not true; only then does it open one transaction for
 * all of its changes. Rooms are either placed at one point or auto-placed in enclosed regions
 * level by level, and floors are built from a closed polygon of points. The transform operation
 * applies move, copy, rotate, mirror or array to every element chosen by ElementSelector, and it
 * reports per-element failures instead of aborting.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALLARIA.RevitPlugin.Operations
{
    public class CreateRoomsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            // Any mode other than "single", compared case-insensitively, falls through to
            // auto-placement; a null from GetString is replaced by the default before lowering.
            string mode = (ParameterHelpers.GetString(parameters, "mode", "auto_place") ?? "auto_place").ToLowerInvariant();
            string levelName = ParameterHelpers.GetString(parameters, "level");

            // mode = single: create one room at the given 'x'/'y' point.
            if (mode == "single")
            {
                var lvl = OperationHelpers.ResolveLevel(doc, levelName);
                if (lvl == null)
                    return new { error = "A valid 'level' is required for a single room." };
                if (!commit)
                    return CreateLevelsOperation.Preview("rooms", new List<object> {
                        new { level = lvl.Name, name = ParameterHelpers.GetString(parameters, "name"),
                              number = ParameterHelpers.GetString(parameters, "number") } });
                // 'x' and 'y' default to 0 mm and become the plan point passed to NewRoom on the
                // resolved level.
                var uv = new UV(Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "x", 0), "mm"),
                                Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "y", 0), "mm"));
                Room room;
                using (var t = new Transaction(doc, "ZALLARIA: create room"))
                {
                    t.Start();
                    room = doc.Create.NewRoom(lvl, uv);
                    string rname = ParameterHelpers.GetString(parameters, "name");
                    string rnum = ParameterHelpers.GetString(parameters, "number");
                    // Name and number are set only when given, and the null-conditional skips the
                    // set if the parameter lookup returns null.
                    if (!string.IsNullOrEmpty(rname))
                        room.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(rname);
                    if (!string.IsNullOrEmpty(rnum))
                        room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(rnum);
                    t.Commit();
                }
                // The returned name and number echo the request rather than being read back from
                // the room, so they are null when not supplied.
                return CreateLevelsOperation.Committed("rooms", new List<object>
                    { new { id = RevitCompat.IdStr(room.Id), name = ParameterHelpers.GetString(parameters, "name"),
                            number = ParameterHelpers.GetString(parameters, "number") } });
            }

            // auto_place: place rooms in all enclosed regions on the named
            // level, or on every level when none is named.
            var levels = string.IsNullOrEmpty(levelName)
                ? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList()
                : (new[] { OperationHelpers.ResolveLevel(doc, levelName) }).Where(l => l != null).ToList();
            if (levels.Count == 0)
                return new { error = "No levels found to place rooms on." };
            // This preview is built directly rather than through CreateLevelsOperation.Preview,
            // and it reports only level names, not how many rooms would be made.
            if (!commit)
                return new Dictionary<string, object> {
                    { "mode", "preview" },
                    { "levels", levels.Select(l => l.Name).ToList() },
                    { "note", $"Preview only — would auto-place rooms in all enclosed regions on {levels.Count} level(s). Re-call with commit:true." },
                };

            int total = 0;
            var byLevel = new Dictionary<string, int>();
            using (var t = new Transaction(doc, "ZALLARIA: auto-place rooms"))
            {
                t.Start();
                foreach (var lv in levels)
                {
                    // Each level is tried on its own, so a failure on one still lets the others
                    // commit. A failing level is recorded as 0 plus an "__error_" entry of -1; for
                    // example, a failing "Level 2" gives by_level {"Level 2": 0, "__error_Level
                    // 2": -1}.
                    try
                    {
                        var created = doc.Create.NewRooms2(lv);
                        // A null result from NewRooms2 counts as zero rooms.
                        int c = created?.Count ?? 0;
                        byLevel[lv.Name] = c;
                        total += c;
                    }
                    catch (Exception)
                    {
                        byLevel[lv.Name] = 0;
                        byLevel["__error_" + lv.Name] = -1;
                    }
                }
                t.Commit();
            }
            return new Dictionary<string, object>
            {
                { "mode", "committed" },
                { "created", total },
                { "by_level", byLevel },
            };
        }
    }

    // ---- floor -------------------------------------------------------------
    public class CreateFloorOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            string levelName = ParameterHelpers.GetString(parameters, "level");
            string typeName = ParameterHelpers.GetString(parameters, "type_name");

            var level = OperationHelpers.ResolveLevel(doc, levelName);
            if (level == null)
                return new { error = "A valid 'level' is required." };
            // Each point is a dictionary with 'x' and 'y' in mm, and Z comes from the level's
            // elevation.
            var pts = ParameterHelpers.GetFilters(parameters, "points");
            if (pts.Count < 3)
                return new { error = "Provide at least 3 boundary 'points' (x/y in mm)." };
            FloorType floorType = OperationHelpers.ResolveType(doc, "Floors", typeName) as FloorType
                ?? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
            if (floorType == null)
                return new { error = "No floor type available." };
            if (!commit)
                return CreateLevelsOperation.Preview("floors", new List<object> {
                    new { boundary_points = pts.Count, type = floorType.Name, level = level.Name } });

            // Each point contributes its own start, and the last pass also adds the first point
            // again, giving n+1 positions for n points. For example, 4 points yield 5 positions
            // and 4 lines, the last running from point 4 back to point 1; the end point e is
            // computed on every pass but used only on the final one.
            var xyzs = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var p2 = pts[(i + 1) % pts.Count];
                var s = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(p, "x", 0), "mm"),
                                Units.LengthToInternal(ParameterHelpers.GetDouble(p, "y", 0), "mm"), level.Elevation);
                var e = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(p2, "x", 0), "mm"),
                                Units.LengthToInternal(ParameterHelpers.GetDouble(p2, "y", 0), "mm"), level.Elevation);
                xyzs.Add(s); if (i == pts.Count - 1) xyzs.Add(e); // connect end back to start
            }
            var loop = new CurveLoop();
            // Consecutive positions become lines appended in order, so the loop closes only
            // because the first point is repeated at the end. Two equal consecutive points make
            // Line.CreateBound throw before the transaction opens.
            for (int i = 0; i + 1 < xyzs.Count; i++)
                loop.Append(Line.CreateBound(xyzs[i], xyzs[i + 1]));
            Element floor;
            using (var t = new Transaction(doc, "ZALLARIA: create floor"))
            {
                t.Start();
                // Floor.Create takes a list of loops, and only this single outer boundary is
                // passed.
                floor = Floor.Create(doc, new List<CurveLoop> { loop }, floorType.Id, level.Id);
                t.Commit();
            }
            return CreateLevelsOperation.Committed("floors", new List<object> { new { id = RevitCompat.IdStr(floor.Id), type = floorType.Name } });
        }
    }

    // ======================================================================
    // Batch op: move / rotate / mirror / array / copy elements.
    // ======================================================================
    public class TransformElementsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            // A missing 'operation' means move, and the name is lowered, so "Rotate" matches
            // "rotate".
            string op = (ParameterHelpers.GetString(parameters, "operation") ?? "move").ToLowerInvariant();
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            // 'max_results' limits only the 'sample' and 'created_ids' lists in the reply; the
            // work itself runs on every matched element.
            int maxResults = ParameterHelpers.GetInt(parameters, "max_results", 500);
            // ElementSelector chooses the elements from the same parameter dictionary, and its
            // error object is returned unchanged.
            var sel = ElementSelector.Select(doc, parameters);
            if (sel.Error != null) return sel.Error;
            var matched = sel.Matched;

            // The mm offsets are shared by move, copy and array, and each is converted to internal
            // length units.
            double dx = Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "dx", 0), "mm");
            double dy = Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "dy", 0), "mm");
            double dz = Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "dz", 0), "mm");
            var delta = new XYZ(dx, dy, dz);
            // 'angle' is given in degrees, so 90 becomes π/2 radians.
            double rad = ParameterHelpers.GetDouble(parameters, "angle", 0) * Math.PI / 180.0;
            // Only "y" selects a Y normal; any other value mirrors with an X normal.
            string mirrorAxis = (ParameterHelpers.GetString(parameters, "mirror_axis", "x") ?? "x").ToLowerInvariant();
            // 'array_count' is clamped to at least 1 and defaults to 2, which means one copy.
            int arrayCount = Math.Max(1, ParameterHelpers.GetInt(parameters, "array_count", 2));

            var skipped = new List<object>();
            int affected = 0;
            var createdIds = new List<string>();

            // Preview mode and an empty selection both skip the transaction, so nothing changes,
            // and in preview 'affected' reports matched.Count.
            if (commit && matched.Count > 0)
                using (var t = new Transaction(doc, "ZALLARIA: " + op))
                {
                    t.Start();
                    foreach (var e in matched)
                    {
                        // Per-element exceptions are caught and listed in 'skipped' while the loop
                        // continues, and the transaction still commits the changes that succeeded.
                        try
                        {
                            switch (op)
                            {
                                case "move":
                                    ElementTransformUtils.MoveElement(doc, e.Id, delta);
                                    affected++;
                                    break;
                                case "rotate":
                                    // Rotation runs about a vertical axis through each element's
                                    // own anchor point, so every element turns in place rather
                                    // than around a shared centre; positive angles turn
                                    // counterclockwise seen from above.
                                    var p = OperationHelpers.AnchorPoint(e);
                                    var axis = Line.CreateBound(p, p + XYZ.BasisZ);
                                    ElementTransformUtils.RotateElement(doc, e.Id, axis, rad);
                                    affected++;
                                    break;
                                case "mirror":
                                    var o = OperationHelpers.AnchorPoint(e);
                                    var normal = mirrorAxis == "y" ? XYZ.BasisY : XYZ.BasisX;
                                    // Each element mirrors across its own plane through its anchor
                                    // point: an X normal reflects X coordinates about the anchor,
                                    // and a Y normal reflects Y coordinates.
                                    var plane = Plane.CreateByNormalAndOrigin(normal, o);
                                    ElementTransformUtils.MirrorElement(doc, e.Id, plane);
                                    affected++;
                                    break;
                                case "copy":
                                    // CopyElement can return several new ids for one source
                                    // element, and all of them are collected.
                                    var copyIds = ElementTransformUtils.CopyElement(doc, e.Id, delta);
                                    createdIds.AddRange(copyIds.Select(id => RevitCompat.IdStr(id)));
                                    affected++;
                                    break;
                                case "array":
                                    // Copies start at i = 1, so the original serves as the first
                                    // array member. For example, count 3 with dx 1000 mm places
                                    // copies at 1000 and 2000 mm, while count 1 makes none but
                                    // still counts the element as affected.
                                    for (int i = 1; i < arrayCount; i++)
                                    {
                                        var off = new XYZ(dx * i, dy * i, dz * i);
                                        var ids = ElementTransformUtils.CopyElement(doc, e.Id, off);
                                        createdIds.AddRange(ids.Select(id => RevitCompat.IdStr(id)));
                                    }
                                    affected++;
                                    break;
                                default:
                                    // The operation is the same for every element, so this fires
                                    // on the first one before any change. Returning from inside
                                    // the using block disposes the transaction uncommitted, and
                                    // preview mode never reaches this check.
                                    return new { error = $"Unknown operation '{op}'. Supported: move, copy, rotate, mirror, array." };
                            }
                        }
                        catch (Exception ex)
                        {
                            skipped.Add(new { id = RevitCompat.IdStr(e.Id), error = ex.Message });
                        }
                    }
                    t.Commit();
                }

            var result = new Dictionary<string, object>
            {
                { "mode", commit ? "committed" : "preview" },
                { "operation", op },
                { "matched", matched.Count },
                { "affected", commit ? affected : matched.Count },
                { "sample", matched.Take(maxResults).Select(e => new { id = RevitCompat.IdStr(e.Id), type = ElementUtil.TypeName(e, doc) }).ToList() },
            };
            if (createdIds.Count > 0) result["created_ids"] = createdIds.Take(maxResults).ToList();
            if (skipped.Count > 0) result["skipped"] = skipped;
            // Diagnostics come from the selector and are added only when it returns some.
            var d = sel.BuildDiagnostics(doc, matched);
            if (d != null) result["diagnostics"] = d;
            if (!commit) result["note"] = $"Preview only — {op} would affect {matched.Count} element(s). Re-call with commit:true.";
            return result;
        }
    }
}
