// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal List<XYZ> Loop; // sketched boundary (floors, ceilings, roofs)
        internal double Thick => (Doc?.GetElement(TypeIdV) as ElementType)?.Thickness ?? 0.5;
        internal double LoopArea()
        {
            if (Loop == null || Loop.Count < 3) return 0;
            double a = 0; for (int i = 0; i < Loop.Count; i++) { var p = Loop[i]; var q = Loop[(i + 1) % Loop.Count]; a += p.X * q.Y - q.X * p.Y; }
            return Math.Abs(a) / 2;
        }
        internal override double AreaOf() => LoopArea();
        internal override double VolumeOf() => AreaOf() * Thick;
        internal override (XYZ min, XYZ max)? Extent() => Loop == null ? null : Box(Loop, 0, LevelElev - Thick, LevelElev);
        internal void Sketched(IEnumerable<XYZ> pts, ElementId type, ElementId level, BuiltInCategory cat)
        {
            Loop = pts.ToList(); TypeIdV = type; LevelIdV = level; Cat = cat;
        }
        internal override void Init()
        {
            base.Init();
            if (Loop == null) return;
            P("Level", BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, LevelIdV);
            P("Area", BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, null, SpecTypeId.Area, () => AreaOf());
            P("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, null, SpecTypeId.Volume, () => VolumeOf());
            P("Perimeter", BuiltInParameter.HOST_PERIMETER_COMPUTED, StorageType.Double, null, SpecTypeId.Length, () => Loop.Select((p, i) => p.DistanceTo(Loop[(i + 1) % Loop.Count])).Sum());
        }
        internal override void ParamChanged(Parameter p) { if (p.Bip == BuiltInParameter.LEVEL_PARAM) LevelIdV = p.AsElementId(); }
        internal static List<XYZ> Points(IEnumerable<Curve> curves) => curves.Select(c => c.GetEndPoint(0)).ToList();
    }

    public class WallType : ElementType
    {
        public WallType() { Cat = BuiltInCategory.OST_Walls; }
    }
    public class Wall : HostObject
    {
        public Wall() { Cat = BuiltInCategory.OST_Walls; }
        internal bool Flipped;
        public void Flip() { Doc.Guard(); Flipped = !Flipped; }
        internal Curve Curve => ((LocationCurve)Location).Curve;
        internal double Height => get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (doc.GetElement(wallTypeId) is not DB.WallType) throw new ArgumentException("wallTypeId is not a wall type.");
            if (doc.GetElement(levelId) is not Level) throw new ArgumentException("levelId is not a level.");
            var w = new Wall { Location = new LocationCurve { Curve = curve }, TypeIdV = wallTypeId, LevelIdV = levelId, Flipped = flip };
            doc.Add(w);
            w.P("Unconnected Height", BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, height, SpecTypeId.Length);
            w.P("Base Offset", BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, offset, SpecTypeId.Length);
            w.P("Structural", BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, structural ? 1 : 0, SpecTypeId.Boolean.YesNo);
            return w;
        }
        internal override void Init()
        {
            base.Init();
            P("Base Constraint", BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, LevelIdV);
            P("Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, null, SpecTypeId.Length, () => Curve.Length);
            P("Area", BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, null, SpecTypeId.Area, () => AreaOf());
            P("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, null, SpecTypeId.Volume, () => VolumeOf());
        }
        internal override void ParamChanged(Parameter p) { if (p.Bip == BuiltInParameter.WALL_BASE_CONSTRAINT) LevelIdV = p.AsElementId(); }
        internal override double AreaOf() => Curve.Length * Height;
        internal override double VolumeOf() => AreaOf() * Thick;
        internal double Base => LevelElev + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
        internal override (XYZ min, XYZ max)? Extent() => Box(new[] { Curve.GetEndPoint(0), Curve.GetEndPoint(1) }, Thick / 2, Base, Base + Height);
    }

    public class FloorType : ElementType { public FloorType() { Cat = BuiltInCategory.OST_Floors; } }
    public class CeilingType : ElementType { public CeilingType() { Cat = BuiltInCategory.OST_Ceilings; } }
    public class RoofType : ElementType { public RoofType() { Cat = BuiltInCategory.OST_Roofs; } }
    public class Floor : HostObject
    {
        public static Floor Create(Document doc, IList<CurveLoop> loops, ElementId typeId, ElementId levelId)
        {
            if (doc.GetElement(typeId) is not DB.FloorType) throw new ArgumentException("floorTypeId is not a floor type.");
            // Only the first loop's start points are kept, so further loops add no openings as
            // they would in Revit, and levelId is not checked to be a level.
            var f = new Floor(); f.Sketched(Points(loops[0]), typeId, levelId, BuiltInCategory.OST_Floors); return doc.Add(f);
        }
    }
    public class Ceiling : HostObject
    {
        public static Ceiling Create(Document doc, IList<CurveLoop> loops, ElementId typeId, ElementId levelId)
        {
            if (doc.GetElement(typeId) is not CeilingType) throw new ArgumentException("ceilingTypeId is not a ceiling type.");
            var c = new Ceiling(); c.Sketched(Points(loops[0]), typeId, levelId, BuiltInCategory.OST_Ceilings); return doc.Add(c);
        }
        /// <summary>
        /// The ceiling always sits 8.2 ft above its level, rather than at a height offset parameter
        /// as in Revit.
        /// </summary>
        internal override (XYZ min, XYZ max)? Extent() => Box(Loop, 0, LevelElev + 8.2, LevelElev + 8.2 + Thick);
    }
    public class RoofBase : HostObject { }
    public class FootPrintRoof : RoofBase
    {
        internal override (XYZ min, XYZ max)? Extent() => Box(Loop, 0, LevelElev, LevelElev + Thick);
    }

    public class Family : Element
    {
        public bool IsInPlace { get; internal set; }
    }
    public class FamilySymbol : ElementType
    {
        /// <summary>
        /// Every symbol gets a fixed 3 × 1 × 7 ft size that instance extents use, rather than a
        /// size from the family's geometry.
        /// </summary>
        internal ElementId FamilyId; internal double W = 3, D = 1, H = 7; internal bool Hosted, Active = true;
        public Family Family => Doc.GetElement(FamilyId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => Active;
        public void Activate() { Doc.Guard(); Active = true; }
        internal override bool DependsOn(Element e) => e.Id == FamilyId || base.DependsOn(e);
    }
    public class Instance : Element
    {
        /// <summary>
        /// Gives only a translation to the location point, ignoring the point's rotation and any
        /// flips, whereas Revit's instance transform includes them.
        /// </summary>
        internal Transform GetTransform() => Location is LocationPoint lp ? Transform.CreateTranslation(lp.Point) : Transform.Identity;
        public virtual Transform GetTotalTransform() => GetTransform();
    }
    public class FamilyInstance : Instance
    {
        internal bool HandF, FacingF;
        public FamilySymbol Symbol { get => Doc.GetElement(TypeIdV) as FamilySymbol; set => ChangeTypeId(value.Id); }
        public Element Host => Doc.GetElement(HostId);
        public StructuralType StructuralType { get; internal set; }
        public bool CanFlipHand => Symbol?.Hosted == true;
        public bool CanFlipFacing => Symbol?.Hosted == true;
        public bool CanRotate => Location is LocationPoint && Host == null;
        public bool flipHand() { Doc.Guard(); HandF = !HandF; return true; }
        public bool flipFacing() { Doc.Guard(); FacingF = !FacingF; return true; }
        public bool rotate() { Doc.Guard(); if (!CanRotate) return false; Location.Moved(Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI, ((LocationPoint)Location).Point)); return true; }
        public Room Room => Doc.Items.OfType<Room>().FirstOrDefault(r => Location is LocationPoint lp && r.Holds(lp.Point));
        internal override void Init()
        {
            base.Init();
            if (Location is LocationCurve) P("Reference Level", BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, LevelIdV);
            else P("Level", BuiltInParameter.SCHEDULE_LEVEL_PARAM, StorageType.ElementId, LevelIdV);
            if (Location is LocationCurve lc) P("Length", BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, null, SpecTypeId.Length, () => ((LocationCurve)Location).Curve.Length);
        }
        internal override void ParamChanged(Parameter p) { if (p.Bip == BuiltInParameter.SCHEDULE_LEVEL_PARAM || p.Bip == BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM) LevelIdV = p.AsElementId(); }
        internal override (XYZ min, XYZ max)? Extent()
        {
            var s = Symbol; double w = s?.W ?? 1, d = s?.D ?? 1, h = s?.H ?? 1;
            if (Location is LocationCurve lc) return Box(new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) }, d / 2, lc.Curve.GetEndPoint(0).Z, lc.Curve.GetEndPoint(0).Z + h);
            var p = ((LocationPoint)Location).Point; double z = Math.Max(p.Z, LevelElev);
            return (new XYZ(p.X - w / 2, p.Y - d / 2, z), new XYZ(p.X + w / 2, p.Y + d / 2, z + h));
        }
        internal override double VolumeOf() { var b = Extent().Value; return (b.max.X - b.min.X) * (b.max.Y - b.min.Y) * (b.max.Z - b.min.Z); }
    }

    public class GroupType : ElementType { public GroupType() { Cat = BuiltInCategory.OST_IOSModelGroups; } }
    public class Group : Element
    {
        public Group() { Cat = BuiltInCategory.OST_IOSModelGroups; }
        public GroupType GroupType => Doc.GetElement(TypeIdV) as GroupType;
        internal IList<ElementId> GetMemberIds() => Doc.Items.Where(e => e.GroupIdV == Id).Select(e => e.Id).ToList();
        public ICollection<ElementId> UngroupMembers()
        {
            Doc.Guard(); var ids = GetMemberIds();
            foreach (var e in Doc.Items.Where(e => e.GroupIdV == Id)) e.GroupIdV = ElementId.InvalidElementId;
            Doc.Delete(Id); return ids;
        }
        internal override (XYZ min, XYZ max)? Extent()
        {
            var b = GetMemberIds().Select(Doc.GetElement).Select(e => e.Extent()).Where(x => x != null).Select(x => x.Value).ToList();
            return b.Count == 0 ? null : Box(b.Select(x => x.min).Concat(b.Select(x => x.max)), 0, b.Min(x => x.min.Z), b.Max(x => x.max.Z));
        }
    }

    public class TextNoteType : ElementType { public TextNoteType() { Cat = BuiltInCategory.OST_TextNotes; } }
    public class TextNote : Element
    {
        public TextNote() { Cat = BuiltInCategory.OST_TextNotes; }
        internal string Text;
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (doc.GetElement(viewId) is not View) throw new ArgumentException("viewId is not a view.");
            if (doc.GetElement(typeId) is not DB.TextNoteType) throw new ArgumentException("typeId is not a text note type.");
            return doc.Add(new TextNote { OwnerView = viewId, Text = text, TypeIdV = typeId, Location = new LocationPoint { Point = position } });
        }
    }
    public enum TagMode { TM_ADDBY_CATEGORY }
    public enum TagOrientation { Horizontal }
    public class IndependentTag : Element
    {
        internal ElementId Tagged;
        internal bool HasLeader; internal XYZ TagHeadPosition; internal TagOrientation Orient;
        public ICollection<ElementId> GetTaggedLocalElementIds() => new List<ElementId> { Tagged };
        public static IndependentTag Create(Document doc, ElementId viewId, Reference r, bool leader, TagMode mode, TagOrientation o, XYZ head)
        {
            var el = doc.GetElement(r.ElementId) ?? throw new ArgumentException("The reference is not valid.");
            var tagCat = Tags.For(el.Cat);
            // Takes the first loaded tag symbol of that category in document order, not the
            // category's default tag type as Revit does.
            var type = doc.Items.OfType<FamilySymbol>().FirstOrDefault(s => s.Cat == tagCat) ?? throw new InvalidOperationException("No tag family is loaded for " + el.Category?.Name + ".");
            return doc.Add(new IndependentTag { Cat = tagCat, OwnerView = viewId, Tagged = el.Id, TypeIdV = type.Id, HasLeader = leader, TagHeadPosition = head, Orient = o, Location = new LocationPoint { Point = head } });
        }
        internal override bool DependsOn(Element e) => e.Id == Tagged || base.DependsOn(e);
    }
    internal static class Tags
    {
        /// <summary>
        /// Categories other than these four fall to multi-category tags here, whereas Revit has its
        /// own tag category for many more, such as furniture or mechanical equipment.
        /// </summary>
        internal static BuiltInCategory For(BuiltInCategory c) => c switch
        {
            BuiltInCategory.OST_Walls => BuiltInCategory.OST_WallTags, BuiltInCategory.OST_Doors => BuiltInCategory.OST_DoorTags,
            BuiltInCategory.OST_Windows => BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_Rooms => BuiltInCategory.OST_RoomTags,
            _ => BuiltInCategory.OST_MultiCategoryTags,
        };
    }
    public class Dimension : Element
    {
        public Dimension() { Cat = BuiltInCategory.OST_Dimensions; }
        internal List<ElementId> Refs = new(); internal Line LineV;
        internal double Span(Element a, Element b)
        {
            double Pos(Element e) => e is Level l ? l.Elevation : (e.Location is LocationCurve c ? c.Curve.GetEndPoint(0) : ((Grid)e).Curve.GetEndPoint(0)).DotProduct(LineV.Direction);
            return Math.Abs(Pos(a) - Pos(b));
        }
        internal override bool DependsOn(Element e) => Refs.Contains(e.Id) || base.DependsOn(e);
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostId) { HostElementId = hostId; }
        internal ElementId HostElementId;
    }

    public enum FailureSeverity { Warning }
    public class FailureMessage
    {
        internal string Text; internal List<ElementId> Failing = new(), Additional = new();
        public string GetDescriptionText() => Text;
        /// <summary>
        /// Always a warning here; Revit failure messages can also be errors or document corruption.
        /// </summary>
        public FailureSeverity GetSeverity() => FailureSeverity.Warning;
        public ICollection<ElementId> GetFailingElements() => Failing.ToList();
        public ICollection<ElementId> GetAdditionalElements() => Additional.ToList();
    }
    /// <summary>Warnings the model's state raises: unenclosed rooms and overlapping walls.</summary>
    internal static class Warnings
    {
        internal const string Unenclosed = "Room is not in a properly enclosed region";
        internal const string Overlap = "Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries. Use Cut Geometry to embed one wall within the other.";
        internal static IList<FailureMessage> Of(Document doc)
        {
            var list = new List<FailureMessage>();
            foreach (var r in doc.Items.OfType<Room>().Where(r => r.Location != null && r.Area <= 0))
                list.Add(new FailureMessage { Text = Unenclosed, Failing = { r.Id } });
            var walls = doc.Items.OfType<Wall>().ToList();
            for (int i = 0; i < walls.Count; i++)
                for (int j = i + 1; j < walls.Count; j++)
                    if (walls[i].LevelIdV == walls[j].LevelIdV && Overlaps(walls[i].Curve, walls[j].Curve))
                        list.Add(new FailureMessage { Text = Overlap, Failing = { walls[i].Id, walls[j].Id } });
            return list;
        }
        static bool Overlaps(Curve a, Curve b)
        {
            var d = ((Line)a).Direction; var a0 = a.GetEndPoint(0);
            foreach (var p in new[] { b.GetEndPoint(0), b.GetEndPoint(1) })
            {
                var v = p - a0; if (Math.Abs(v.X * d.Y - v.Y * d.X) > 1e-6) return false;
            }
            double t0 = (b.GetEndPoint(0) - a0).DotProduct(d), t1 = (b.GetEndPoint(1) - a0).DotProduct(d);
            return Math.Max(t0, t1) > 1e-6 && Math.Min(t0, t1) < a.Length - 1e-6;
        }
    }

    public class ProjectPosition
    {
        public ProjectPosition(double ew, double ns, double elev, double angle) { EastWest = ew; NorthSouth = ns; Elevation = elev; Angle = angle; }
        public double EastWest { get; } public double NorthSouth { get; } public double Elevation { get; } public double Angle { get; }
    }
    public class ProjectLocation : Element
    {
        internal ProjectPosition Offset = new(0, 0, 0, 0);
        public ProjectPosition GetProjectPosition(XYZ p) => new ProjectPosition(Offset.EastWest + p.X, Offset.NorthSouth + p.Y, Offset.Elevation + p.Z, Offset.Angle);
    }
    public class ProjectLocationSet : System.Collections.IEnumerable
    {
        readonly List<ProjectLocation> _l; internal ProjectLocationSet(IEnumerable<ProjectLocation> l) { _l = l.ToList(); }
       
        public System.Collections.IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
    /// <summary>
    /// Internal here, while Revit's BasePoint is a public class; its parameters always start at
    /// zero.
    /// </summary>
    internal class BasePoint : Element
    {
        internal override void Init()
        {
            P("E/W", BuiltInParameter.BASEPOINT_EASTWEST_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
            P("N/S", BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
            P("Elev", BuiltInParameter.BASEPOINT_ELEVATION_PARAM, StorageType.Double, 0.0, SpecTypeId.Length);
            P("Angle to True North", BuiltInParameter.BASEPOINT_ANGLETON_PARAM, StorageType.Double, 0.0, SpecTypeId.Angle);
        }
    }

    public class RevitLinkType : ElementType
    {
        public RevitLinkType() { Cat = BuiltInCategory.OST_RvtLinks; }
        internal Document Linked;
        public static bool IsLoaded(Document doc, ElementId id) => (doc.GetElement(id) as RevitLinkType)?.Linked != null;
        public ExternalFileReference GetExternalFileReference() => new ExternalFileReference(Linked?.PathName is { Length: > 0 } p ? p : Name);
    }
    public class RevitLinkInstance : Instance
    {
        public RevitLinkInstance() { Cat = BuiltInCategory.OST_RvtLinks; }
        internal Transform T = Transform.Identity;
        public Document GetLinkDocument() => (Doc.GetElement(TypeIdV) as RevitLinkType)?.Linked;
        public override Transform GetTotalTransform() => T;
        internal override (XYZ min, XYZ max)? Extent()
        {
            var b = GetLinkDocument()?.Items.Select(e => e is RevitLinkInstance ? null : e.Extent()).Where(x => x != null).Select(x => x.Value).ToList();
            if (b == null || b.Count == 0) return null;
            var s = SolidUtils.CreateTransformed(Solid.Box(new XYZ(b.Min(x => x.min.X), b.Min(x => x.min.Y), b.Min(x => x.min.Z)), new XYZ(b.Max(x => x.max.X), b.Max(x => x.max.Y), b.Max(x => x.max.Z))), T);
            return (s.Min, s.Max);
        }
    }
    public class ImportInstance : Instance { public bool IsLinked { get; internal set; } }
    public class ExternalFileReference
    {
        readonly string _p; internal ExternalFileReference(string p) { _p = p; }
        public ModelPath GetPath() => new ModelPath(_p);
        public ModelPath GetAbsolutePath() => new ModelPath(Path.GetFullPath(_p));
    }
    public class ModelPath { internal ModelPath(string p) { Path = p; } internal string Path; }
    public static class ModelPathUtils { public static string ConvertModelPathToUserVisiblePath(ModelPath p) => p.Path; }

    public enum CheckoutStatus { NotOwned }
    public class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string c) { Creator = c; LastChangedBy = c; }
        public string Creator { get; } public string Owner => ""; public string LastChangedBy { get; }
    }
    /// <summary>One local user: every element was made and last changed by them and nobody holds it.</summary>
    public static class WorksharingUtils
    {
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document d, ElementId id) => d.IsWorkshared && d.GetElement(id) != null ? new WorksharingTooltipInfo(d.Application.Username) : throw new ArgumentException("The document is not workshared or the element is missing.");
        /// <summary>
        /// Ignores both arguments and always says NotOwned, whereas Revit can also report
        /// OwnedByCurrentUser or OwnedByOtherUser.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document d, ElementId id) => CheckoutStatus.NotOwned;
    }

    public class ElementSet : System.Collections.IEnumerable
    {
        internal readonly List<Element> Items = new();
        /// <summary>
        /// Adds duplicates and returns nothing, unlike Revit's ElementSet.Insert, which returns a
        /// bool and keeps each element once.
        /// </summary>
        public void Insert(Element e) => Items.Add(e);
       
        public bool IsEmpty => Items.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Only NonStructural exists here; Revit's enum also has Beam, Brace, Column, Footing and
    /// UnknownFraming.
    /// </summary>
    public enum StructuralType { NonStructural }
}
