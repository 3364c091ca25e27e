// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public Level Level => Doc.GetElement(LevelIdV) as Level;
        /// <summary>
        /// This base always reports zero; Revit's SpatialElement.Area is the computed area of the
        /// room, space or area, and only Room overrides it here.
        /// </summary>
        public virtual double Area => 0;
        public string Number { get => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(); set => get_Parameter(BuiltInParameter.ROOM_NUMBER)?.Set(value); }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room takes as its boundary the rectangle the walls of its level enclose around its point.</summary>
    public class Room : SpatialElement
    {
        internal XYZ Min, Max; // the enclosed rectangle (wall centrelines), or null when unenclosed
        public Room() { Cat = BuiltInCategory.OST_Rooms; }
        public override string Name { get => get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? ""; set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value); }
        public override double Area => Min == null ? 0 : (Max.X - Min.X) * (Max.Y - Min.Y);
        internal double Perimeter => Min == null ? 0 : 2 * ((Max.X - Min.X) + (Max.Y - Min.Y));
        internal double UnboundedHeight => 10;
        internal bool Holds(XYZ p) => Min != null && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y;
        internal override void Init()
        {
            base.Init();
            P("Name", BuiltInParameter.ROOM_NAME, StorageType.String, "Room");
            P("Number", BuiltInParameter.ROOM_NUMBER, StorageType.String, (Doc.Items.OfType<Room>().Count() + 1).ToString());
            P("Department", BuiltInParameter.ROOM_DEPARTMENT, StorageType.String, "");
            P("Level", BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, null, calc: () => LevelIdV);
            P("Area", BuiltInParameter.ROOM_AREA, StorageType.Double, null, SpecTypeId.Area, () => Area);
            P("Perimeter", BuiltInParameter.ROOM_PERIMETER, StorageType.Double, null, SpecTypeId.Length, () => Perimeter);
            Compute();
        }
        internal void Compute()
        {
            Min = Max = null;
            if (Location is LocationPoint lp && Enclosure(Doc, LevelIdV, lp.Point) is { } r) { Min = r.min; Max = r.max; }
        }
        internal static (XYZ min, XYZ max)? Enclosure(Document doc, ElementId level, XYZ p)
        {
            double? l = null, r = null, b = null, t = null;
            foreach (var w in doc.Items.OfType<Wall>().Where(w => w.LevelIdV == level))
            {
                XYZ a = w.Curve.GetEndPoint(0), c = w.Curve.GetEndPoint(1);
                // Only walls whose endpoints share an X or a Y within 1e-6 can bound a room here,
                // so diagonal or curved walls never do; Revit takes its boundary from every
                // room-bounding element.
                if (Math.Abs(a.X - c.X) < 1e-6 && p.Y >= Math.Min(a.Y, c.Y) && p.Y <= Math.Max(a.Y, c.Y))
                { if (a.X < p.X && (l == null || a.X > l)) l = a.X; if (a.X > p.X && (r == null || a.X < r)) r = a.X; }
                if (Math.Abs(a.Y - c.Y) < 1e-6 && p.X >= Math.Min(a.X, c.X) && p.X <= Math.Max(a.X, c.X))
                { if (a.Y < p.Y && (b == null || a.Y > b)) b = a.Y; if (a.Y > p.Y && (t == null || a.Y < t)) t = a.Y; }
            }
            if (l == null || r == null || b == null || t == null) return null;
            return (new XYZ(l.Value, b.Value, p.Z), new XYZ(r.Value, t.Value, p.Z));
        }
        internal override (XYZ min, XYZ max)? Extent() => Min == null ? null : (new XYZ(Min.X, Min.Y, LevelElev), new XYZ(Max.X, Max.Y, LevelElev + UnboundedHeight));
    }
    public class RoomTag : Element
    {
        internal ElementId RoomId;
        public RoomTag() { Cat = BuiltInCategory.OST_RoomTags; }
        public ElementId TaggedLocalRoomId => RoomId;
        internal override bool DependsOn(Element e) => e.Id == RoomId || base.DependsOn(e);
    }
}

namespace Autodesk.Revit.DB
{
}
