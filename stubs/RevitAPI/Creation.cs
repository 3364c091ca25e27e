// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        readonly DB.Document _d;
        internal Document(DB.Document d) { _d = d; }
        FamilyInstance Place(Location loc, FamilySymbol s, Element host, Level level, StructuralType st)
        {
            if (s == null || !s.IsValidObject) throw new ArgumentException("The family symbol is not valid.");
            if (!s.IsActive) throw new InvalidOperationException("The symbol is not active.");
            if (s.Hosted && host == null) throw new ArgumentException("This family needs a host.");
            var lvl = level?.Id ?? host?.LevelIdV ?? _d.Items.OfType<Level>().OrderBy(l => Math.Abs(l.Elevation - ((loc as LocationPoint)?.Point.Z ?? 0))).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
            return _d.Add(new FamilyInstance { Cat = s.Cat, TypeIdV = s.Id, Location = loc, HostId = host?.Id, LevelIdV = lvl, StructuralType = st });
        }
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, StructuralType st) => Place(new LocationPoint { Point = p }, s, null, null, st);
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Level level, StructuralType st) => Place(new LocationPoint { Point = p }, s, null, level, st);
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Element host, StructuralType st) => Place(new LocationPoint { Point = p }, s, host, null, st);
        public FamilyInstance NewFamilyInstance(XYZ p, FamilySymbol s, Element host, Level level, StructuralType st) => Place(new LocationPoint { Point = p }, s, host, level, st);
        public FamilyInstance NewFamilyInstance(Curve c, FamilySymbol s, Level level, StructuralType st) => Place(new LocationCurve { Curve = c }, s, null, level, st);
        public FootPrintRoof NewFootPrintRoof(CurveArray footprint, Level level, RoofType type, out ModelCurveArray mapping)
        {
            // The footprint curves become the roof's sketch, but the mapping comes back empty,
            // unlike Revit, which fills it with a model curve for each footprint curve so that
            // callers can set slopes on them.
            var r = new FootPrintRoof(); r.Sketched(footprint.Items.Select(c => c.GetEndPoint(0)), type.Id, level.Id, BuiltInCategory.OST_Roofs);
            mapping = new ModelCurveArray(); return _d.Add(r);
        }
        public Group NewGroup(ICollection<ElementId> ids)
        {
            var members = ids.Select(_d.GetElement).ToList();
            if (members.Count == 0 || members.Any(e => e == null || e is ElementType || e is View)) throw new ArgumentException("The elements cannot be grouped.");
            var n = 1; while (_d.Items.OfType<GroupType>().Any(t => t.Name == "Group " + n)) n++;
            var gt = _d.Add(new GroupType { NameV = "Group " + n });
            var g = _d.Add(new Group { TypeIdV = gt.Id, LevelIdV = members.Select(m => m.LevelIdV).FirstOrDefault(i => i != ElementId.InvalidElementId) ?? ElementId.InvalidElementId });
            foreach (var m in members) m.GroupIdV = g.Id;
            var b = g.Extent(); g.Location = new LocationPoint { Point = b == null ? XYZ.Zero : (b.Value.min + b.Value.max) * 0.5 };
            return g;
        }
        public Room NewRoom(Level level, UV p) => _d.Add(new Room { LevelIdV = level.Id, Location = new LocationPoint { Point = new XYZ(p.U, p.V, level.Elevation) } });
        /// <summary>Places a room in every wall-enclosed rectangle of the level that holds none yet.</summary>
        public ICollection<ElementId> NewRooms2(Level level)
        {
            // Only walls on this level count. Rooms are tried only in the cells of the grid drawn
            // through the X and Y values of the wall end points, so a room is found only in a
            // rectangle whose sides lie on those values. Revit instead fills every closed circuit
            // of bounding elements, whatever its shape.
            var walls = _d.Items.OfType<Wall>().Where(w => w.LevelIdV == level.Id).ToList();
            var xs = walls.SelectMany(w => new[] { w.Curve.GetEndPoint(0).X, w.Curve.GetEndPoint(1).X }).Distinct().OrderBy(x => x).ToList();
            var ys = walls.SelectMany(w => new[] { w.Curve.GetEndPoint(0).Y, w.Curve.GetEndPoint(1).Y }).Distinct().OrderBy(y => y).ToList();
            var made = new List<ElementId>();
            for (int i = 0; i + 1 < xs.Count; i++)
                for (int j = 0; j + 1 < ys.Count; j++)
                {
                    var c = new XYZ((xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2, level.Elevation);
                    if (Room.Enclosure(_d, level.Id, c) == null || _d.Items.OfType<Room>().Any(r => r.LevelIdV == level.Id && r.Holds(c))) continue;
                    made.Add(NewRoom(level, new UV(c.X, c.Y)).Id);
                }
            return made;
        }
        public RoomTag NewRoomTag(LinkElementId room, UV p, ElementId viewId)
        {
            var r = _d.GetElement(room.HostElementId) as Room ?? throw new ArgumentException("The room is not valid.");
            var type = _d.Items.OfType<FamilySymbol>().FirstOrDefault(s => s.Cat == BuiltInCategory.OST_RoomTags);
            return _d.Add(new RoomTag { RoomId = r.Id, OwnerView = viewId, TypeIdV = type?.Id ?? ElementId.InvalidElementId, Location = new LocationPoint { Point = new XYZ(p.U, p.V, 0) } });
        }
        public Dimension NewDimension(View view, Line line, ReferenceArray refs)
        {
            if (refs.Items.Count < 2) throw new ArgumentException("A dimension needs at least two references.");
            return _d.Add(new Dimension { OwnerView = view.Id, LineV = line, Refs = refs.Items.Select(r => r.ElementId).ToList() });
        }
    }
    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet c) => new InstanceBinding { Categories = c };
        public TypeBinding NewTypeBinding(CategorySet c) => new TypeBinding { Categories = c };
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class Binding { }
    public abstract class ElementBinding : Binding { public CategorySet Categories { get; set; } }
    public class InstanceBinding : ElementBinding { }
    public class TypeBinding : ElementBinding { }
    /// <summary>Project parameters: binding a definition adds the parameter to the elements of its categories.</summary>
    public class BindingMap
    {
        readonly Document _d;
        internal BindingMap(Document d) { _d = d; }
        public bool Contains(Definition def) => _d.Data.Bindings.ContainsKey(def.Name);
        public bool Insert(Definition def, Binding b, ForgeTypeId group) { if (Contains(def)) return false; return ReInsert(def, b, group); }
        public bool Insert(Definition def, Binding b) => Insert(def, b, GroupTypeId.Data);
        public bool ReInsert(Definition def, Binding b, ForgeTypeId group)
        {
            // The group argument is ignored here, and each added parameter goes into the Data
            // group, while Revit puts the parameter in the group it is given.
            _d.Guard(); _d.Data.Bindings[def.Name] = (def, b);
            foreach (var e in _d.Items) Apply(e, def, b);
            return true;
        }
        internal static void Apply(Element e, Definition def, Binding b)
        {
            var eb = (ElementBinding)b;
            if (e.Category == null || !eb.Categories.Items.Contains(e.Category) || (b is TypeBinding) != (e is ElementType) || e.LookupParameter(def.Name) != null) return;
            var st = def.GetDataType() == SpecTypeId.String.Text ? StorageType.String : def.GetDataType() == SpecTypeId.Int.Integer || def.GetDataType() == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
            var p = e.P(def.Name, BuiltInParameter.INVALID, st, st == StorageType.String ? "" : null, def.GetDataType(), group: GroupTypeId.Data);
            if (def is ExternalDefinition x) { p.IsShared = true; p.GUID = x.GUID; }
        }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { Name = name; Type = spec; }
        public string Name { get; } public ForgeTypeId Type { get; }
    }
    public class ExternalDefinition : Definition { internal Guid GUID; }
    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }
    public class DefinitionGroups : System.Collections.IEnumerable
    {
        readonly List<DefinitionGroup> _g = new();
        public DefinitionGroup this[string name] => _g.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name) { var g = new DefinitionGroup(name); _g.Add(g); return g; }
        public System.Collections.IEnumerator GetEnumerator() => _g.GetEnumerator();
    }
    public class DefinitionGroup
    {
        internal DefinitionGroup(string n) { Name = n; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }
    public class Definitions : System.Collections.IEnumerable
    {
        readonly List<Definition> _d = new();
        public Definition this[string name] => _d.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions o)
        {
            if (this[o.Name] != null) throw new ArgumentException("A definition named '" + o.Name + "' already exists.");
            var d = new ExternalDefinition { Name = o.Name, Spec = o.Type, Group = GroupTypeId.Data, GUID = Guid.NewGuid() }; _d.Add(d); return d;
        }
        public System.Collections.IEnumerator GetEnumerator() => _d.GetEnumerator();
    }

    public enum DuplicateTypeAction { UseDestinationTypes }
    public class DuplicateTypeNamesHandlerArgs { }
    public interface IDuplicateTypeNamesHandler { DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args); }
    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler h) => Handler = h;
    }

    public static class ElementTransformUtils
    {
        static Element El(Document d, ElementId id) => d.GetElement(id) ?? throw new ArgumentException("The element " + id + " does not exist.");
        static void Apply(Document d, ElementId id, Transform t)
        {
            var e = El(d, id); d.Guard();
            if (e.Location == null) throw new ArgumentException("The element cannot be moved.");
            if (e.Pinned) throw new InvalidOperationException("The element is pinned.");
            e.Location.Moved(t);
            foreach (var h in d.Items.Where(x => x.HostId == id && x.Location != null)) h.Location.Moved(t);
        }
        public static void MoveElement(Document d, ElementId id, XYZ v) => Apply(d, id, Transform.CreateTranslation(v));
        /// <summary>
        /// Only the axis origin is used: the element always turns about a vertical line through
        /// that point, whatever the axis direction, whereas Revit turns it about the given line.
        /// </summary>
        public static void RotateElement(Document d, ElementId id, Line axis, double angle) => Apply(d, id, Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, axis.Origin));
        public static void MirrorElement(Document d, ElementId id, Plane plane)
        {
            var copy = CopyElement(d, id, XYZ.Zero).First();
            var n = plane.Normal; var o = plane.Origin;
            XYZ M(XYZ p) => p - n * (2 * (p - o).DotProduct(n));
            var loc = d.GetElement(copy).Location;
            if (loc is LocationPoint lp) lp.Point = M(lp.Point);
            if (loc is LocationCurve lc) lc.Curve = Line.CreateBound(M(lc.Curve.GetEndPoint(1)), M(lc.Curve.GetEndPoint(0)));
        }
        public static ICollection<ElementId> CopyElement(Document d, ElementId id, XYZ v)
            => CopyElements(d, new List<ElementId> { id }, d, Transform.CreateTranslation(v), null);
        /// <summary>
        /// The options, and so any duplicate-type handler set on them, are never read. Across
        /// documents, a destination type with the same class, name and category is always reused,
        /// as UseDestinationTypes asks Revit to do.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document src, ICollection<ElementId> ids, Document dst, Transform t, CopyPasteOptions o)
        {
            dst.Guard();
            var made = new List<ElementId>();
            foreach (var e in ids.Select(i => El(src, i)))
            {
                var c = (Element)StateCopy.Clone(e);
                c.Params = new List<Parameter>(); c.GroupIdV = ElementId.InvalidElementId; c.Pinned = false;
                if (c.Location != null) c.Location.Moved(t);
                if (c is HostObject h && h.Loop != null) h.Loop = h.Loop.Select(t.OfPoint).ToList();
                if (c is Grid g) g.Curve = g.Curve.CreateTransformed(t);
                if (src != dst)
                {
                    c.TypeIdV = Match(src.GetElement(e.TypeIdV), dst);
                    var lvl = src.GetElement(e.LevelIdV) as Level;
                    c.LevelIdV = lvl == null ? ElementId.InvalidElementId : (dst.Items.OfType<Level>().FirstOrDefault(l => l.Name == lvl.Name) ?? dst.Items.OfType<Level>().OrderBy(l => Math.Abs(l.Elevation - lvl.Elevation)).FirstOrDefault())?.Id ?? ElementId.InvalidElementId;
                    c.HostId = null;
                }
                dst.Add(c);
                foreach (var p in e.Params.Where(p => c.LookupParameter(p.Definition.Name) == null || (p.Calc == null && !p.RO)))
                {
                    var q = (Parameter)StateCopy.Dup(p); q.Owner = c;
                    if (q.Bip == BuiltInParameter.WALL_BASE_CONSTRAINT || q.Bip == BuiltInParameter.LEVEL_PARAM || q.Bip == BuiltInParameter.SCHEDULE_LEVEL_PARAM || q.Bip == BuiltInParameter.RBS_START_LEVEL_PARAM) q.Val = c.LevelIdV;
                    if (q.Calc != null) continue;
                    c.Params.RemoveAll(x => x.Definition.Name == q.Definition.Name); c.Params.Add(q);
                }
                if (c is Room r) r.Compute();
                made.Add(c.Id);
            }
            return made;
        }
        /// <summary>The destination's type of the same class and name, else a copy of the source type.</summary>
        static ElementId Match(Element type, Document dst)
        {
            if (type == null) return ElementId.InvalidElementId;
            var same = dst.Items.FirstOrDefault(x => x.GetType() == type.GetType() && x.Name == type.Name && x.Cat == type.Cat);
            if (same != null) return same.Id;
            var c = (ElementType)StateCopy.Clone(type); c.Params = new List<Parameter>();
            if (c is FamilySymbol fs) { var fam = (Family)type.Doc.GetElement(fs.FamilyId); fs.FamilyId = (dst.Items.OfType<Family>().FirstOrDefault(f => f.Name == fam.Name) ?? dst.Add((Family)StateCopy.Clone(fam))).Id; }
            if (c.MaterialIdV != null) c.MaterialIdV = dst.Items.OfType<Material>().FirstOrDefault(m => m.Name == type.Doc.GetElement(c.MaterialIdV)?.Name)?.Id;
            return dst.Add(c).Id;
        }
    }
}
