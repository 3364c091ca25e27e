// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
namespace Autodesk.Revit.DB
{
    public class MEPCurve : HostObject
    {
        internal Curve Curve => ((LocationCurve)Location).Curve;
        internal double Dia => get_Parameter(DiaP)?.AsDouble() ?? 0.25;
        internal virtual BuiltInParameter DiaP => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
        internal static T Make<T>(Document doc, T c, ElementId sys, ElementId type, ElementId level, XYZ a, XYZ b, BuiltInParameter sysP, string sysName) where T : MEPCurve
        {
            if (doc.GetElement(level) is not Level) throw new ArgumentException("levelId is not a level.");
            if (doc.GetElement(type) is not ElementType || doc.GetElement(sys) is not ElementType) throw new ArgumentException("The type or system type is not valid.");
            c.Location = new LocationCurve { Curve = Line.CreateBound(a, b) }; c.TypeIdV = type; c.LevelIdV = level;
            doc.Add(c);
            c.P(sysName, sysP, StorageType.ElementId, sys);
            return c;
        }
        internal override void Init()
        {
            base.Init();
            P("Reference Level", BuiltInParameter.RBS_START_LEVEL_PARAM, StorageType.ElementId, LevelIdV);
            // Every new pipe or duct starts with a 0.25 ft diameter whatever its type, whereas
            // Revit sizes new curves from the type's routing preferences.
            P("Diameter", DiaP, StorageType.Double, 0.25, SpecTypeId.Length);
            P("Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, null, SpecTypeId.Length, () => Curve.Length);
        }
        internal override void ParamChanged(Parameter p) { if (p.Bip == BuiltInParameter.RBS_START_LEVEL_PARAM) LevelIdV = p.AsElementId(); }
        internal override double VolumeOf() => Math.PI * Dia * Dia / 4 * Curve.Length;
        internal override (XYZ min, XYZ max)? Extent()
        {
            XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
            return Box(new[] { a, b }, Dia / 2, Math.Min(a.Z, b.Z) - Dia / 2, Math.Max(a.Z, b.Z) + Dia / 2);
        }
        internal override bool Uses(Element e) => Params.Any(p => p.StorageType == StorageType.ElementId && p.AsElementId() == e.Id);
    }
    public class MEPSystemType : ElementType { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : ElementType { public PipeType() { Cat = BuiltInCategory.OST_PipeCurves; } }
    public class PipingSystemType : MEPSystemType { public PipingSystemType() { Cat = BuiltInCategory.OST_PipingSystem; } }
    public class Pipe : MEPCurve
    {
        public Pipe() { Cat = BuiltInCategory.OST_PipeCurves; }
        internal override BuiltInParameter DiaP => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
        public PipeType PipeType => Doc.GetElement(TypeIdV) as PipeType;
        public static Pipe Create(Document doc, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ start, XYZ end)
            => Make(doc, new Pipe(), systemTypeId, pipeTypeId, levelId, start, end, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType { public DuctType() { Cat = BuiltInCategory.OST_DuctCurves; } }
    public class MechanicalSystemType : MEPSystemType { public MechanicalSystemType() { Cat = BuiltInCategory.OST_DuctSystem; } }
    public class Duct : MEPCurve
    {
        public Duct() { Cat = BuiltInCategory.OST_DuctCurves; }
        public DuctType DuctType => Doc.GetElement(TypeIdV) as DuctType;
        public static Duct Create(Document doc, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ start, XYZ end)
            => Make(doc, new Duct(), systemTypeId, ductTypeId, levelId, start, end, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type");
    }
}
