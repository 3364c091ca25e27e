// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, ThreeD, Schedule, DrawingSheet, ProjectBrowser, DraftingView, SystemBrowser, Section, Internal }
    public enum ViewFamily { Invalid, ThreeDimensional, Schedule, StructuralPlan, CeilingPlan, FloorPlan, Section, Drafting, Sheet }
    public enum ViewDiscipline { Architectural = 1 }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum TemporaryViewMode { TemporaryHideIsolate }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
        public override string FamilyName => ViewFamily.ToString();
    }

    public class OverrideGraphicSettings
    {
        internal Color ProjLine, SurfFg; internal ElementId SurfFgPattern = ElementId.InvalidElementId; internal bool Half;
        public OverrideGraphicSettings() { }
        internal OverrideGraphicSettings(OverrideGraphicSettings o) { ProjLine = o.ProjLine; SurfFg = o.SurfFg; SurfFgPattern = o.SurfFgPattern; Half = o.Half; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjLine = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfFg = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfFgPattern = id; return this; }
        public OverrideGraphicSettings SetHalftone(bool h) { Half = h; return this; }
    }

    public class View : Element
    {
        internal ViewType VT; internal ElementId Template = ElementId.InvalidElementId;
        internal int ScaleV = 100; internal ViewDetailLevel Detail = ViewDetailLevel.Coarse; internal bool Tmpl;
        internal Dictionary<ElementId, OverrideGraphicSettings> Overrides = new();
        internal HashSet<ElementId> Hidden = new(), TempHidden = new(), TempIsolated = new();
        internal List<ElementId> Filters = new(); internal HashSet<ElementId> FilterOff = new(); internal Dictionary<ElementId, OverrideGraphicSettings> FilterOgs = new();
        internal BoundingBoxXYZ Crop; internal bool CropOn;
        public View() { Cat = BuiltInCategory.OST_Views; }
        public override string Name
        {
            get => NameV ?? "";
            set
            {
                if (Doc != null && Doc.Items.OfType<View>().Any(v => v != this && v.NameV == value && v.GetType() == GetType()))
                    throw new ArgumentException("The name '" + value + "' is already in use.");
                base.Name = value;
            }
        }
        public ViewType ViewType => VT;
        public bool IsTemplate => Tmpl;
        public ElementId ViewTemplateId
        {
            get => Template;
            set
            {
                if (value != ElementId.InvalidElementId && Doc.GetElement(value) is not View { IsTemplate: true }) throw new ArgumentException("The id is not a view template.");
                Doc.Guard(); Template = value;
            }
        }
        public int Scale { get => ScaleV; set { if (value <= 0) throw new ArgumentException("Scale must be positive."); Doc.Guard(); ScaleV = value; } }
        public ViewDetailLevel DetailLevel { get => Detail; set { Doc.Guard(); Detail = value; } }
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        internal XYZ UpDirection = XYZ.BasisY, ViewDirection = XYZ.BasisZ;
        public bool AreGraphicsOverridesAllowed() => !Tmpl && VT != ViewType.Schedule && VT != ViewType.DrawingSheet;
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { Doc.Guard(); Overrides[id] = new OverrideGraphicSettings(o); }
        public void HideElements(ICollection<ElementId> ids)
        {
            Doc.Guard();
            foreach (var id in ids) { if (Doc.GetElement(id) is not { } e || !e.CanBeHidden(this)) throw new ArgumentException("Element " + id + " cannot be hidden in this view."); Hidden.Add(id); }
        }
        public void UnhideElements(ICollection<ElementId> ids) { Doc.Guard(); foreach (var id in ids) Hidden.Remove(id); }
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { TempIsolated = new HashSet<ElementId>(ids); TempHidden.Clear(); }
        public void HideElementsTemporary(ICollection<ElementId> ids) { foreach (var id in ids) TempHidden.Add(id); }
        public void DisableTemporaryViewMode(TemporaryViewMode m) { TempHidden.Clear(); TempIsolated.Clear(); }
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            Doc.Guard();
            foreach (var id in TempHidden) Hidden.Add(id);
            var keep = TempIsolated; TempHidden.Clear(); TempIsolated = new HashSet<ElementId>();
            // What the view shows once the isolation is lifted, less the isolated elements, becomes hidden.
            if (keep.Count > 0) foreach (var e in Doc.Items.Where(e => Shows(e) && !keep.Contains(e.Id) && e.CanBeHidden(this)).ToList()) Hidden.Add(e.Id);
        }
        public void AddFilter(ElementId id) { Doc.Guard(); if (Doc.GetElement(id) is not ParameterFilterElement) throw new ArgumentException("Not a filter."); if (!Filters.Contains(id)) Filters.Add(id); }
        public void SetFilterVisibility(ElementId id, bool visible) { Doc.Guard(); if (!Filters.Contains(id)) throw new ArgumentException("The filter is not applied to this view."); if (visible) FilterOff.Remove(id); else FilterOff.Add(id); }
        public void SetFilterOverrides(ElementId id, OverrideGraphicSettings o) { Doc.Guard(); if (!Filters.Contains(id)) throw new ArgumentException("The filter is not applied to this view."); FilterOgs[id] = new OverrideGraphicSettings(o); }
        public bool CanViewBeDuplicated(ViewDuplicateOption o) => VT != ViewType.DrawingSheet && VT != ViewType.Internal && (o != ViewDuplicateOption.AsDependent || this is ViewPlan);
        public ElementId Duplicate(ViewDuplicateOption o)
        {
            if (!CanViewBeDuplicated(o)) throw new InvalidOperationException("This view cannot be duplicated that way.");
            var c = (View)StateCopy.Clone(this); c.Params = new List<Parameter>();
            var n = 1; while (Doc.Items.OfType<View>().Any(v => v.NameV == Name + (o == ViewDuplicateOption.AsDependent ? " - Dependent " : " Copy ") + n)) n++;
            c.NameV = Name + (o == ViewDuplicateOption.AsDependent ? " - Dependent " : " Copy ") + n;
            Doc.Add(c);
            if (o == ViewDuplicateOption.WithDetailing)
                ElementTransformUtils.CopyElements(Doc, Doc.Items.Where(e => e.OwnerView == Id && e is not Viewport).Select(e => e.Id).ToList(), Doc, Transform.Identity, null)
                    .Select(Doc.GetElement).ToList().ForEach(e => e.OwnerView = c.Id);
            return c.Id;
        }
        /// <summary>What the view shows: its own annotations, and model elements its kind shows that are not hidden.</summary>
        internal virtual bool Shows(Element e)
        {
            if (e is ElementType || e is View || e.Category == null || e is ProjectInfo || e is Material || e.Doc != Doc) return false;
            if (e.OwnerView != ElementId.InvalidElementId ? e.OwnerView != Id : !ShowsModel(e)) return false;
            if (Hidden.Contains(e.Id) || TempHidden.Contains(e.Id) || (TempIsolated.Count > 0 && !TempIsolated.Contains(e.Id))) return false;
            return !Filters.Any(f => FilterOff.Contains(f) && Doc.GetElement(f) is ParameterFilterElement pf && pf.Selects(e));
        }
        internal virtual bool ShowsModel(Element e) => false;
        internal override bool DependsOn(Element e) => (e is View v && v.Id == Template && false) || base.DependsOn(e);
        internal override void Forget(List<Element> gone) { foreach (var e in gone) { Hidden.Remove(e.Id); Overrides.Remove(e.Id); Filters.Remove(e.Id); if (Template == e.Id) Template = ElementId.InvalidElementId; } }
        internal static string Unique(Document d, string name) { var n = name; var i = 1; while (d.Items.OfType<View>().Any(v => v.NameV == n)) n = name + " " + ++i; return n; }
        internal override void Init()
        {
            base.Init();
            P("View Name", BuiltInParameter.VIEW_NAME, StorageType.String, null, calc: () => Name);
            P("View Scale", BuiltInParameter.VIEW_SCALE, StorageType.Integer, null, calc: () => ScaleV);
        }
    }

    /// <summary>
    /// A structural plan type gives ViewType.FloorPlan here, while Revit gives
    /// ViewType.EngineeringPlan.
    /// </summary>
    public class ViewPlan : View
    {
        public static ViewPlan Create(Document doc, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var t = doc.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (t == null || (t.ViewFamily != ViewFamily.FloorPlan && t.ViewFamily != ViewFamily.CeilingPlan && t.ViewFamily != ViewFamily.StructuralPlan)) throw new ArgumentException("The type is not a plan view type.");
            var lvl = doc.GetElement(levelId) as Level ?? throw new ArgumentException("levelId is not a level.");
            return doc.Add(new ViewPlan { VT = t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : ViewType.FloorPlan, TypeIdV = t.Id, LevelIdV = levelId, NameV = Unique(doc, lvl.Name), Origin = new XYZ(0, 0, lvl.Elevation) });
        }
        internal override bool ShowsModel(Element e) => e.LevelIdV == LevelIdV || e.LevelIdV == ElementId.InvalidElementId || e is Grid;
    }
    public class View3D : View
    {
        internal BoundingBoxXYZ SBox; internal bool BoxOn;
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional }) throw new ArgumentException("The type is not a 3D view type.");
            return doc.Add(new View3D { VT = ViewType.ThreeD, TypeIdV = viewFamilyTypeId, NameV = Unique(doc, "3D View 1"), ViewDirection = new XYZ(-1, 1, -1).Normalize() });
        }
        public bool IsSectionBoxActive { get => BoxOn; set { Doc.Guard(); BoxOn = value; } }
        public void SetSectionBox(BoundingBoxXYZ b) { Doc.Guard(); SBox = b; BoxOn = b != null; }
        internal override bool ShowsModel(Element e) => e.Category?.CategoryType == CategoryType.Model
            && (!BoxOn || SBox == null || e.get_BoundingBox(null) is not { } b || (b.Min.X <= SBox.Max.X && b.Max.X >= SBox.Min.X && b.Min.Y <= SBox.Max.Y && b.Max.Y >= SBox.Min.Y && b.Min.Z <= SBox.Max.Z && b.Max.Z >= SBox.Min.Z));
    }
    public class ViewSection : View
    {
        public static ViewSection CreateSection(Document doc, ElementId viewFamilyTypeId, BoundingBoxXYZ box)
        {
            if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Section }) throw new ArgumentException("The type is not a section type.");
            var f = box.Transform;
            if (!f.BasisX.CrossProduct(f.BasisY).IsAlmostEqualTo(f.BasisZ)) throw new ArgumentException("The section box's frame is not right-handed.");
            return doc.Add(new ViewSection { VT = ViewType.Section, TypeIdV = viewFamilyTypeId, NameV = Unique(doc, "Section 1"), Crop = box, CropOn = true, Origin = box.Transform.Origin, ViewDirection = box.Transform.BasisZ, RightDirection = box.Transform.BasisX, UpDirection = box.Transform.BasisY });
        }
        internal override bool ShowsModel(Element e) => e.Category?.CategoryType == CategoryType.Model || e is Level || e is Grid;
    }
    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document doc, ElementId viewFamilyTypeId)
        {
            if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting }) throw new ArgumentException("The type is not a drafting view type.");
            return doc.Add(new ViewDrafting { VT = ViewType.DraftingView, TypeIdV = viewFamilyTypeId, NameV = Unique(doc, "Drafting 1") });
        }
    }

    public class ViewSheet : View
    {
        public ViewSheet() { Cat = BuiltInCategory.OST_Sheets; VT = ViewType.DrawingSheet; }
        public string SheetNumber { get => get_Parameter(BuiltInParameter.SHEET_NUMBER).AsString(); set => get_Parameter(BuiltInParameter.SHEET_NUMBER).Set(value); }
        public override string Name { get => get_Parameter(BuiltInParameter.SHEET_NAME)?.AsString() ?? NameV ?? ""; set => get_Parameter(BuiltInParameter.SHEET_NAME).Set(value); }
        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            var n = doc.Items.OfType<ViewSheet>().Count() + 1; while (doc.Items.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
            var s = doc.Add(new ViewSheet { NameV = "Unnamed", ScaleV = 1 });
            s.P("Sheet Number", BuiltInParameter.SHEET_NUMBER, StorageType.String, "A" + n);
            s.P("Sheet Name", BuiltInParameter.SHEET_NAME, StorageType.String, "Unnamed");
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                var tb = doc.GetElement(titleBlockTypeId) as FamilySymbol ?? throw new ArgumentException("The id is not a title block type.");
                doc.Add(new FamilyInstance { Cat = BuiltInCategory.OST_TitleBlocks, TypeIdV = tb.Id, OwnerView = s.Id, Location = new LocationPoint { Point = XYZ.Zero } });
            }
            return s;
        }
        public ISet<ElementId> GetAllPlacedViews() => Doc.Items.OfType<Viewport>().Where(v => v.OwnerView == Id).Select(v => v.ViewId).ToHashSet();
        internal override bool ParamSetOk(Parameter p, object v) => p.Bip != BuiltInParameter.SHEET_NUMBER || !Doc.Items.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == (string)v);
    }
    public class Viewport : Element
    {
        public Viewport() { Cat = BuiltInCategory.OST_Viewports; }
        public ElementId ViewId { get; internal set; }
        public ElementId SheetId => OwnerView;
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
            => doc.GetElement(sheetId) is ViewSheet && doc.GetElement(viewId) is View v && v is not ViewSheet && v is not ViewSchedule && !v.IsTemplate
               && !doc.Items.OfType<Viewport>().Any(p => p.ViewId == viewId);
        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new ArgumentException("The view cannot be added to the sheet.");
            return doc.Add(new Viewport { OwnerView = sheetId, ViewId = viewId, Location = new LocationPoint { Point = point } });
        }
        internal override bool DependsOn(Element e) => e.Id == ViewId || base.DependsOn(e);
    }
    public class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance() { Cat = BuiltInCategory.OST_ScheduleGraphics; }
        public ElementId ScheduleId { get; internal set; }
        /// <summary>
        /// Always false here; Revit reports whether the instance is a revision schedule inside a
        /// title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ point)
        {
            if (doc.GetElement(sheetId) is not ViewSheet || doc.GetElement(scheduleId) is not ViewSchedule) throw new ArgumentException("The sheet or schedule is not valid.");
            return doc.Add(new ScheduleSheetInstance { OwnerView = sheetId, ScheduleId = scheduleId, Location = new LocationPoint { Point = point } });
        }
        internal override bool DependsOn(Element e) => e.Id == ScheduleId || base.DependsOn(e);
    }

    public enum ExportRange { CurrentView, SetOfViews }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_150 }
    public enum ZoomFitType { FitToPage }
    public class ImageExportOptions
    {
        internal List<ElementId> Views = new();
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public ExportRange ExportRange { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) => Views = ids.ToList();
    }
    public class PDFExportOptions { public bool Combine { get; set; } public string FileName { get; set; } }
    /// <summary>
    /// These export option classes are empty here; Revit's carry many settings.
    /// </summary>
    public class DWGExportOptions { }
    public class IFCExportOptions { }
    public class NavisworksExportOptions { }
}
