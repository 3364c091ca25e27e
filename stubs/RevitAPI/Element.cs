// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
namespace Autodesk.Revit.DB
{
    public class Element
    {
        internal Document Doc; internal string Uid; internal string NameV;
        internal BuiltInCategory Cat = BuiltInCategory.INVALID;
        internal ElementId TypeIdV = ElementId.InvalidElementId, LevelIdV = ElementId.InvalidElementId, OwnerView = ElementId.InvalidElementId, HostId, GroupIdV = ElementId.InvalidElementId;
        internal List<Parameter> Params = new();
        internal ElementId OptionId = ElementId.InvalidElementId;
        internal bool Deletable = true, Gone;
        public ElementId Id { get; internal set; }
        public Document Document => Doc;
        public string UniqueId => Uid;
        public virtual string Name { get => NameV ?? ""; set { Doc?.Guard(); NameV = value; } }
        /// <summary>
        /// Only Category checks for deletion here; other members still answer on a deleted element,
        /// while Revit throws InvalidObjectException for them.
        /// </summary>
        public Category Category => Gone ? throw new Exceptions.InvalidObjectException("The element has been deleted.") : Category.Of(Cat);
        public Location Location { get; internal set; }
        public ElementId LevelId => LevelIdV;
        public bool Pinned { get; set; }
        internal bool ViewSpecific => OwnerView != ElementId.InvalidElementId;
        internal bool IsValidObject => Doc != null && Doc.Items.Contains(this);
        public WorksetId WorksetId => new WorksetId(get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsInteger() ?? 0);
        public DesignOption DesignOption => Doc?.GetElement(OptionId) as DesignOption;
        public ElementId GetTypeId() => TypeIdV;
        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            var t = Doc.GetElement(typeId) as ElementType;
            if (t == null || t.Cat != (this is ElementType ? Cat : (Doc.GetElement(TypeIdV)?.Cat ?? t.Cat))) throw new ArgumentException("The type is not valid for this element.");
            Doc.Guard(); TypeIdV = typeId; return typeId;
        }
        public ParameterSet Parameters => new ParameterSet(Params);
        public Parameter LookupParameter(string name) => Params.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter bip) => Params.FirstOrDefault(p => p.Bip == bip && bip != BuiltInParameter.INVALID);
        public Parameter get_Parameter(Guid guid) => Params.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        /// <summary>
        /// The view argument is ignored, and the box always spans the element's whole extent, or is
        /// null when the element has none; Revit can give a box specific to that view.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) { var b = Extent(); return b == null ? null : new BoundingBoxXYZ { Min = b.Value.min, Max = b.Value.max }; }
        /// <summary>
        /// The options are ignored, and the geometry is a single box solid over the extent, not the
        /// element's real shape as Revit returns it; with no extent the result is null.
        /// </summary>
        public GeometryElement get_Geometry(Options options) { var b = Extent(); return b == null ? null : new GeometryElement(new[] { (GeometryObject)Solid.Box(b.Value.min, b.Value.max) }); }
        /// <summary>
        /// Only the type's material is reported, and asking for painted materials always gives an
        /// empty list, where Revit returns the materials on the element or painted on its faces.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool paint) => MaterialId() is { } m && !paint ? new List<ElementId> { m } : new List<ElementId>();
        public double GetMaterialVolume(ElementId m) => MaterialId() == m ? VolumeOf() : 0;
        public bool CanBeHidden(View v) => Category != null && this is not ElementType && this is not View && (OwnerView == ElementId.InvalidElementId || OwnerView == v.Id);
        public override string ToString() => Name;

        /// <summary>Called once the element has an id and belongs to its document.</summary>
        internal virtual void Init()
        {
            if (this is ElementType || this is View || Category == null) return;
            if (this is Level || this is Grid) { P("Workset", BuiltInParameter.ELEM_PARTITION_PARAM, StorageType.Integer, Doc.IsWorkshared ? 1 : 0); return; }
            // Materials sit in the project standards, not in a user workset or a view.
            if (Category.CategoryType != CategoryType.Model || this is Material) return;
            P("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "");
            P("Mark", BuiltInParameter.ALL_MODEL_MARK, StorageType.String, "");
            P("Workset", BuiltInParameter.ELEM_PARTITION_PARAM, StorageType.Integer, Doc.IsWorkshared ? 2 : 0);
        }
        internal Parameter P(string name, BuiltInParameter bip, StorageType st, object val, ForgeTypeId spec = null, Func<object> calc = null, bool ro = false, ForgeTypeId group = null)
        {
            var p = new Parameter
            {
                Owner = this, Val = val, Calc = calc, RO = ro, Bip = bip, StorageType = st,
                Id = bip == BuiltInParameter.INVALID ? new ElementId(-1000L - Params.Count) : new ElementId(bip),
                Definition = new InternalDefinition { Name = name, BuiltInParameter = bip, Spec = spec ?? SpecTypeId.Of(st), Group = group },
            };
            Params.RemoveAll(x => x.Definition.Name == name);
            Params.Add(p); return p;
        }
        internal ElementId LevelP() => LevelIdV;
        internal virtual void ParamChanged(Parameter p) { }
        internal virtual bool ParamSetOk(Parameter p, object v) => true;
        /// <summary>Deleting what this element hangs on deletes it too.</summary>
        internal virtual bool DependsOn(Element e) => HostId == e.Id || OwnerView == e.Id || (e is ElementType && TypeIdV == e.Id && this is not ElementType) || (e is Level && LevelIdV == e.Id && this is not View);
        internal virtual void Forget(List<Element> gone) { }
        internal virtual bool Uses(Element e) => false;
        internal virtual (XYZ min, XYZ max)? Extent() => null;
        internal virtual ElementId MaterialId() => (Doc?.GetElement(TypeIdV) as ElementType)?.MaterialIdV;
        internal virtual double AreaOf() => 0;
        internal virtual double VolumeOf() => 0;
        internal double LevelElev => (Doc?.GetElement(LevelIdV) as Level)?.Elevation ?? 0;
        internal static (XYZ, XYZ) Box(IEnumerable<XYZ> pts, double pad, double z0, double z1)
        {
            var l = pts.ToList();
            return (new XYZ(l.Min(p => p.X) - pad, l.Min(p => p.Y) - pad, z0), new XYZ(l.Max(p => p.X) + pad, l.Max(p => p.Y) + pad, z1));
        }
    }

    public class ElementType : Element
    {
        internal ElementId MaterialIdV; internal double Thickness = 0.5; internal string FamilyNameV;
        public virtual string FamilyName => FamilyNameV ?? Category?.Name ?? "";
        public ElementType Duplicate(string name)
        {
            if (Doc.Items.OfType<ElementType>().Any(t => t.Cat == Cat && t.GetType() == GetType() && t.Name == name)) throw new ArgumentException("The name '" + name + "' is already in use.");
            Doc.Guard();
            var copy = (ElementType)StateCopy.Clone(this);
            copy.NameV = name; copy.Params = new List<Parameter>(); copy.Deletable = true;
            Doc.Add(copy);
            foreach (var p in Params.Where(p => p.Calc == null && copy.LookupParameter(p.Definition.Name) == null)) { var q = (Parameter)StateCopy.Dup(p); q.Owner = copy; copy.Params.Add(q); }
            return copy;
        }
        internal override void Init()
        {
            base.Init();
            P("Type Name", BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, null, calc: () => Name);
            P("Type Mark", BuiltInParameter.WINDOW_TYPE_ID, StorageType.String, "");
            if (MaterialIdV != null) P("Material", BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, MaterialIdV);
        }
        internal override void ParamChanged(Parameter p) { if (p.Bip == BuiltInParameter.MATERIAL_ID_PARAM) MaterialIdV = p.AsElementId(); }
        internal override bool Uses(Element e) => e.Id == MaterialIdV;
    }

    public class Level : Element
    {
        internal double Elev;
        public Level() { Cat = BuiltInCategory.OST_Levels; }
        public double Elevation { get => Elev; set { Doc?.Guard(); Elev = value; } }
        public static Level Create(Document doc, double elevation)
        {
            var n = 1; while (doc.Items.OfType<Level>().Any(l => l.Name == "Level " + n)) n++;
            return doc.Add(new Level { Elev = elevation, NameV = "Level " + n, TypeIdV = doc.Items.OfType<LevelType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId });
        }
        internal override void Init()
        {
            base.Init();
            P("Elevation", BuiltInParameter.LEVEL_ELEV, StorageType.Double, null, SpecTypeId.Length, () => Elev);
            P("Name", BuiltInParameter.DATUM_TEXT, StorageType.String, null, calc: () => Name);
        }
        internal override bool DependsOn(Element e) => false;
    }
    public class LevelType : ElementType { public LevelType() { Cat = BuiltInCategory.OST_Levels; } }

    public class Grid : Element
    {
        public Grid() { Cat = BuiltInCategory.OST_Grids; }
        public Curve Curve { get; internal set; }
        public static Grid Create(Document doc, Line line)
        {
            var n = 1; while (doc.Items.OfType<Grid>().Any(g => g.Name == n.ToString())) n++;
            return doc.Add(new Grid { Curve = line, NameV = n.ToString() });
        }
        internal override (XYZ min, XYZ max)? Extent() => Box(new[] { Curve.GetEndPoint(0), Curve.GetEndPoint(1) }, 0, 0, 0);
    }

    public class ProjectInfo : Element
    {
        public ProjectInfo() { Cat = BuiltInCategory.OST_ProjectInformation; Deletable = false; }
        public string Number { get => LookupParameter("Project Number").AsString(); set => LookupParameter("Project Number").Set(value); }
        public string Address { get => LookupParameter("Project Address").AsString(); set => LookupParameter("Project Address").Set(value); }
        public string Status { get => LookupParameter("Project Status").AsString(); set => LookupParameter("Project Status").Set(value); }
        internal override void Init()
        {
            foreach (var n in new[] { "Project Name", "Project Number", "Client Name", "Project Address", "Project Status" })
                P(n, n == "Project Name" ? BuiltInParameter.PROJECT_NAME : BuiltInParameter.INVALID, StorageType.String, "");
        }
    }

    public class Material : Element
    {
        public Material() { Cat = BuiltInCategory.OST_Materials; }
        public Color Color { get; set; } = new Color(128, 128, 128);
    }
    public class FillPattern { internal FillPattern(bool solid) { IsSolidFill = solid; } public bool IsSolidFill { get; } }
    public class FillPatternElement : Element
    {
        internal bool Solid;
        public FillPattern GetFillPattern() => new FillPattern(Solid);
    }
    public class Color
    {
        public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
        /// <summary>
        /// The channels are internal fields here, whereas Revit exposes Red, Green and Blue as
        /// public properties.
        /// </summary>
        internal byte Red, Green, Blue;
    }
    public class DesignOption : Element
    {
        public DesignOption() { Cat = BuiltInCategory.OST_DesignOptions; }
        public bool IsPrimary { get; internal set; }
    }

    public class WorksetId
    {
        public WorksetId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public override bool Equals(object o) => o is WorksetId w && w.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }
}
