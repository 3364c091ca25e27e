/*
 * Four element-creating operations: a hosted family instance, a ceiling, a footprint roof and a
 * pipe, all in the active document. Each reads its parameters, resolves the level, type and
 * geometry it needs, and returns an error object at the first one that is missing. When commit is
 * false it returns a CreateLevelsOperation.Preview description and leaves the model unchanged.
 * Only with commit true does it open one named transaction, create the element, commit, and report
 * the new id through CreateLevelsOperation.Committed. Ceiling and roof boundaries are built by
 * BuilderHelpers.BuildLoop at the level's elevation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Revit = Autodesk.Revit.DB;
using ZALLARIA.RevitPlugin.Operations;
using ZALLARIA.Shared.Helpers;

namespace ZALLARIA.RevitPlugin.Operations
{
    /// <summary>Place a hosted family instance onto a host element at its midpoint or a given point.</summary>
    public class PlaceHostedFamilyOperation : IRevitOperation
    {
        /// <summary>
        /// The point is the host's curve midpoint when position is "midpoint" and the host has a
        /// location curve. Any other position, or a host without a curve, uses x/y/z in
        /// millimetres, each defaulting to 0.
        /// </summary>
        public object Execute(Autodesk.Revit.UI.UIApplication app, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var commit = ParameterHelpers.GetBool(parameters, "commit", false);
            var family = ParameterHelpers.GetString(parameters, "family_name", null);
            var type = ParameterHelpers.GetString(parameters, "type_name", null);
            var host = ParameterHelpers.GetString(parameters, "host_id", null);
            // A null value falls back to "midpoint", and lowercasing lets "Midpoint" match.
            var position = (ParameterHelpers.GetString(parameters, "position", "midpoint") ?? "midpoint").ToLowerInvariant();

            var symbol = OperationHelpers.ResolveFamilySymbol(doc, family, type);
            if (symbol == null) return new { error = $"Family type '{family} : {type}' not found.", hint = "Call revit_get_available_family_types to see loaded hosted families." };
            var hostEl = doc.GetElement(OperationHelpers.ParseId(host));
            if (hostEl == null) return new { error = "A valid 'host_id' (e.g. a wall) is required to place a hosted family." };

            Revit.XYZ pt; Revit.LocationCurve lc;
            // Evaluate with normalized true takes parameter 0.5 as halfway along the curve; for
            // example, a wall from (0,0,0) to (20,0,0) ft gives (10,0,0).
            if (position == "midpoint" && (lc = hostEl.Location as Revit.LocationCurve) != null)
                pt = lc.Curve.Evaluate(0.5, true);
            else
                pt = new Revit.XYZ(Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "x", 0), "mm"),
                                   Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "y", 0), "mm"),
                                   Units.LengthToInternal(ParameterHelpers.GetDouble(parameters, "z", 0), "mm"));

            // The level is optional here, and a null level selects the NewFamilyInstance overload
            // that takes no level.
            var level = OperationHelpers.ResolveLevel(doc, ParameterHelpers.GetString(parameters, "level", null));

            // The preview returns before any transaction, and the computed point is not included
            // in it.
            if (!commit)
                return CreateLevelsOperation.Preview("hosted_instances", new System.Collections.Generic.List<object> { new { family_name = symbol.FamilyName, type_name = symbol.Name, host_id = host, host_category = hostEl.Category?.Name } });

            Revit.FamilyInstance inst;
            using (var t = new Revit.Transaction(doc, "ZALLARIA: place hosted family"))
            {
                t.Start();
                // Activating changes the document, so it must happen inside the transaction and
                // before the instance is created.
                if (!symbol.IsActive) symbol.Activate();
                inst = level != null
                    ? doc.Create.NewFamilyInstance(pt, symbol, hostEl, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(pt, symbol, hostEl, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                t.Commit();
            }
            // host_id is echoed back as the caller's string, not re-read from the host.
            return CreateLevelsOperation.Committed("hosted_instances", new System.Collections.Generic.List<object> { new { element_id = RevitCompat.IdStr(inst.Id), family_name = symbol.FamilyName, type_name = symbol.Name, host_id = host } });
        }
    }

    /// <summary>Create a ceiling from a boundary.</summary>
    public class CreateCeilingOperation : IRevitOperation
    {
        public object Execute(Autodesk.Revit.UI.UIApplication app, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var commit = ParameterHelpers.GetBool(parameters, "commit", false);
            var level = OperationHelpers.ResolveLevel(doc, ParameterHelpers.GetString(parameters, "level", null));
            if (level == null) return new { error = "A valid 'level' is required." };
            var pts = ParameterHelpers.GetFilters(parameters, "points");
            if (pts.Count < 3) return new { error = "Provide at least 3 boundary 'points' (x/y in mm)." };

            // An unknown name, or a type that is not a CeilingType, falls back to the first
            // CeilingType in the document, so a wrong type_name does not cause an error.
            var type = OperationHelpers.ResolveType(doc, "Ceilings", ParameterHelpers.GetString(parameters, "type_name", null)) as Revit.CeilingType
                       ?? new Revit.FilteredElementCollector(doc).OfClass(typeof(Revit.CeilingType)).Cast<Revit.CeilingType>().FirstOrDefault();
            if (type == null) return new { error = "No ceiling type available." };
            if (!commit)
                return CreateLevelsOperation.Preview("ceilings", new System.Collections.Generic.List<object> { new { boundary_points = pts.Count, type_name = type.Name, level = level.Name } });

            // The loop is built only after the preview returns, at the level's elevation from the
            // mm x/y points.
            var loop = BuilderHelpers.BuildLoop(pts, level.Elevation);
            Revit.Element el;
            using (var t = new Revit.Transaction(doc, "ZALLARIA: create ceiling"))
            {
                t.Start();
                // One boundary loop and no openings; the ceiling is placed on the resolved level.
                el = Revit.Ceiling.Create(doc, new System.Collections.Generic.List<Revit.CurveLoop> { loop }, type.Id, level.Id);
                t.Commit();
            }
            return CreateLevelsOperation.Committed("ceilings", new System.Collections.Generic.List<object> { new { element_id = RevitCompat.IdStr(el.Id), type_name = type.Name } });
        }
    }

    /// <summary>Create a footprint roof from a boundary.</summary>
    public class CreateRoofOperation : IRevitOperation
    {
        public object Execute(Autodesk.Revit.UI.UIApplication app, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var commit = ParameterHelpers.GetBool(parameters, "commit", false);
            var level = OperationHelpers.ResolveLevel(doc, ParameterHelpers.GetString(parameters, "level", null));
            if (level == null) return new { error = "A valid 'level' is required." };
            var pts = ParameterHelpers.GetFilters(parameters, "points");
            if (pts.Count < 3) return new { error = "Provide at least 3 boundary 'points' (x/y in mm)." };

            // Same fallback as for ceilings: a missing or mismatched name gives the first RoofType
            // found.
            var type = OperationHelpers.ResolveType(doc, "Roofs", ParameterHelpers.GetString(parameters, "type_name", null)) as Revit.RoofType
                       ?? new Revit.FilteredElementCollector(doc).OfClass(typeof(Revit.RoofType)).Cast<Revit.RoofType>().FirstOrDefault();
            if (type == null) return new { error = "No roof type available." };
            if (!commit)
                return CreateLevelsOperation.Preview("roofs", new System.Collections.Generic.List<object> { new { boundary_points = pts.Count, type_name = type.Name, level = level.Name } });

            var ca = new Revit.CurveArray();
            // NewFootPrintRoof takes a CurveArray, so the loop's curves are copied into it in loop
            // order.
            foreach (var c in BuilderHelpers.BuildLoop(pts, level.Elevation)) ca.Append(c);
            Revit.Element el;
            using (var t = new Revit.Transaction(doc, "ZALLARIA: create roof"))
            {
                t.Start();
                Revit.ModelCurveArray footPrintModelCurveMapping;
                // Creates a footprint roof on the level; the out parameter is required by the
                // call.
                el = doc.Create.NewFootPrintRoof(ca, level, type, out footPrintModelCurveMapping);
                t.Commit();
            }
            return CreateLevelsOperation.Committed("roofs", new System.Collections.Generic.List<object> { new { element_id = RevitCompat.IdStr(el.Id), type_name = type.Name } });
        }
    }

    /// <summary>Create a mechanical pipe between two points.</summary>
    public class CreatePipeOperation : IRevitOperation
    {
        public object Execute(Autodesk.Revit.UI.UIApplication app, System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var doc = app.ActiveUIDocument.Document;
            var commit = ParameterHelpers.GetBool(parameters, "commit", false);
            // With no level given, or one that cannot be resolved, the pipe goes on the lowest
            // level by elevation.
            var level = OperationHelpers.ResolveLevel(doc, ParameterHelpers.GetString(parameters, "level", null)) ?? new Revit.FilteredElementCollector(doc).OfClass(typeof(Revit.Level)).Cast<Revit.Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            if (level == null) return new { error = "No level available." };

            var sysType = ResolveSystemType(doc, ParameterHelpers.GetString(parameters, "system_type", null));
            if (sysType == null) return new { error = "No piping system type found — is this an MEP/plumbing model?" };
            // A null result, whether from an unmatched name or no pipe types at all, ends with an
            // error before any points are read.
            var pipeType = BuilderHelpers.ResolveByName<Revit.Plumbing.PipeType>(doc, ParameterHelpers.GetString(parameters, "type_name", null));
            if (pipeType == null) return new { error = "No pipe type available." };

            var a = BuilderHelpers.Pt(parameters, "start"); var b = BuilderHelpers.Pt(parameters, "end");
            if (a == null || b == null) return new { error = "Provide 'start' and 'end' points {x,y,z} in mm." };
            // A value of 0, the default, leaves the diameter from the pipe type unchanged, because
            // only positive values are applied.
            var size = ParameterHelpers.GetDouble(parameters, "diameter_mm", 0);

            if (!commit)
                return CreateLevelsOperation.Preview("pipes", new System.Collections.Generic.List<object> { new { system_type = sysType.Name, pipe_type = pipeType.Name, level = level.Name, diameter_mm = size } });

            Revit.Plumbing.Pipe pipe;
            using (var t = new Revit.Transaction(doc, "ZALLARIA: create pipe"))
            {
                t.Start();
                pipe = Revit.Plumbing.Pipe.Create(doc, sysType.Id, pipeType.Id, level.Id, a, b);
                // The diameter is set in the same transaction as the creation, and ?. skips it if
                // the parameter is absent; for example, 50 mm is about 0.164 ft.
                if (size > 0) pipe.get_Parameter(Revit.BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(Units.LengthToInternal(size, "mm"));
                t.Commit();
            }
            return CreateLevelsOperation.Committed("pipes", new System.Collections.Generic.List<object> { new { element_id = RevitCompat.IdStr(pipe.Id), system_type = sysType.Name, pipe_type = pipeType.Name } });
        }

        static Revit.Plumbing.PipingSystemType ResolveSystemType(Revit.Document doc, string name)
        {
            var all = new Revit.FilteredElementCollector(doc).OfClass(typeof(Revit.Plumbing.PipingSystemType)).Cast<Revit.Plumbing.PipingSystemType>().ToList();
            // Case-insensitive substring match, taking the first hit in collector order; for
            // example, "cold" matches "Domestic Cold Water". With no hit, the name is ignored and
            // the first piping system type is returned.
            if (!string.IsNullOrEmpty(name)) { var m = all.FirstOrDefault(s => s.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0); if (m != null) return m; }
            return all.FirstOrDefault();
        }
    }
}
