/*
 * Creates Revit grid lines and walls from millimetre coordinates supplied in a parameter
 * dictionary. Both operations accept either a list of segment dictionaries or a single segment
 * given directly in the top-level parameters, and convert each endpoint to internal length units.
 * They return a preview unless 'commit' is true. On commit, every element of one call is created
 * inside a single transaction, and the results are wrapped by the Preview and Committed helpers on
 * CreateLevelsOperation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZALLARIA.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALLARIA.RevitPlugin.Operations
{
    // ---- grids -------------------------------------------------------------
    public class CreateGridsOperation : IRevitOperation
    {
        /// <summary>
        /// Grids are drawn at Z = 0 whatever level exists, and each spec yields one grid.
        /// </summary>
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            var specs = ParameterHelpers.GetFilters(parameters, "grids");
            // A top-level 'start_x' marks a single grid given inline, so the whole parameter
            // dictionary becomes its one spec; a non-empty 'grids' list takes precedence when both
            // are present.
            if (specs.Count == 0 && parameters.ContainsKey("start_x"))
                specs.Add(parameters);
            if (specs.Count == 0)
                return new { error = "Provide a 'grids' list (each with start_x/start_y/end_x/end_y) or single endpoints." };
            // The preview lists only the requested names, which are null where none was given;
            // endpoints are not examined, so unusable geometry only surfaces on commit.
            if (!commit)
                return CreateLevelsOperation.Preview("grids",
                    specs.Select(r => (object)new { name = ParameterHelpers.GetString(r, "name") }).ToList());
            var results = new List<object>();
            // One transaction covers the batch: an exception from any spec, such as
            // Line.CreateBound rejecting coincident endpoints, escapes before Commit, and
            // disposing the started transaction rolls back every grid made so far.
            using (var t = new Transaction(doc, "ZALLARIA: create grids"))
            {
                t.Start();
                foreach (var r in specs)
                {
                    var s = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(r, "start_x", 0), "mm"),
                                    Units.LengthToInternal(ParameterHelpers.GetDouble(r, "start_y", 0), "mm"), 0);
                    var e = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(r, "end_x", 0), "mm"),
                                    Units.LengthToInternal(ParameterHelpers.GetDouble(r, "end_y", 0), "mm"), 0);
                    var grid = Grid.Create(doc, Line.CreateBound(s, e));
                    string name = ParameterHelpers.GetString(r, "name");
                    // A name Revit refuses is ignored, leaving the automatic name, and the result
                    // reports grid.Name as it actually stands rather than the requested one.
                    if (!string.IsNullOrEmpty(name))
                        try { grid.Name = name; } catch { }
                    results.Add(new { id = RevitCompat.IdStr(grid.Id), name = grid.Name });
                }
                t.Commit();
            }
            return CreateLevelsOperation.Committed("grids", results);
        }
    }

    // ---- walls -------------------------------------------------------------
    public class CreateWallsOperation : IRevitOperation
    {
        public object Execute(UIApplication app, Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            bool commit = ParameterHelpers.GetBool(parameters, "commit", false);
            string levelName = ParameterHelpers.GetString(parameters, "level");
            string typeName = ParameterHelpers.GetString(parameters, "type_name");
            double height = ParameterHelpers.GetDouble(parameters, "height_mm", 0);
            // A zero or negative 'height_mm' falls back to 3000 mm, so an omitted height gives
            // 3000 mm in internal units, and the preview converts it back to show 3000.
            double heightInternal = Units.LengthToInternal(height > 0 ? height : 3000, "mm");
            bool structural = ParameterHelpers.GetBool(parameters, "structural", false);

            // The level is checked before the segments, so when both are missing the level error
            // is the one returned.
            var level = OperationHelpers.ResolveLevel(doc, levelName);
            if (level == null)
                return new
                {
                    error = "A valid 'level' is required.",
                    suggestion = "Call revit_get_levels for names.",
                };
            var specs = ParameterHelpers.GetFilters(parameters, "segments");
            if (specs.Count == 0 && parameters.ContainsKey("start_x"))
                specs.Add(parameters);
            if (specs.Count == 0)
                return new { error = "Provide 'segments' (each with start_x/start_y/end_x/end_y in mm)." };
            // An unknown or absent 'type_name' falls back to the first WallType the collector
            // yields, so walls are still created with some type.
            WallType wallType = OperationHelpers.ResolveType(doc, "Walls", typeName) as WallType
                ?? new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault();
            if (wallType == null)
                return new { error = "No wall type available in this project." };

            if (!commit)
                return CreateLevelsOperation.Preview("walls", specs.Select(_ => (object)
                    new { type = wallType.Name, level = level.Name,
                          height_mm = Units.InternalToMm(heightInternal) }).ToList());

            var results = new List<object>();
            using (var t = new Transaction(doc, "ZALLARIA: create walls"))
            {
                t.Start();
                foreach (var r in specs)
                {
                    // Both endpoints sit at the level's elevation, and Wall.Create gets a base
                    // offset of 0, no flip, and the 'structural' flag.
                    var s = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(r, "start_x", 0), "mm"),
                                    Units.LengthToInternal(ParameterHelpers.GetDouble(r, "start_y", 0), "mm"), level.Elevation);
                    var e = new XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(r, "end_x", 0), "mm"),
                                    Units.LengthToInternal(ParameterHelpers.GetDouble(r, "end_y", 0), "mm"), level.Elevation);
                    var wall = Wall.Create(doc, Line.CreateBound(s, e), wallType.Id, level.Id, heightInternal, 0, false, structural);
                    results.Add(new { id = RevitCompat.IdStr(wall.Id) });
                }
                t.Commit();
            }
            return CreateLevelsOperation.Committed("walls", results);
        }
    }
}
