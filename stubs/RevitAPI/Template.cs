// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>The small template a new project document starts from.</summary>
    internal static class Template
    {
        const double Mm = 1 / 304.8;
        internal static Document New(ApplicationServices.Application app, string title)
        {
            // The new document gets a path in the temp folder at once; in Revit a project that has
            // never been saved has an empty PathName.
            var d = new Document(app, title) { PathName = Path.Combine(Path.GetTempPath(), title + ".rvt"), Loading = true };
            d.Data.Worksets.Add(new Workset(1, "Shared Levels and Grids"));
            d.Data.Worksets.Add(new Workset(2, "Workset1") { IsDefaultWorkset = true });
            var info = d.Add(new ProjectInfo());
            info.LookupParameter("Project Name").Set(title);
            info.Number = "0001"; info.Status = "Project Status"; info.Address = "Enter address here"; info.LookupParameter("Client Name").Set("Owner");
            d.Add(new ProjectLocation { NameV = "Internal" });
            foreach (var shared in new[] { false, true }) d.Add(new BasePoint { Cat = shared ? BuiltInCategory.OST_SharedBasePoint : BuiltInCategory.OST_ProjectBasePoint, Deletable = false });

            var mats = new[] { "Concrete", "Gypsum Board", "Glass", "Wood", "Steel" }.Select(n => d.Add(new Material { NameV = n })).ToList();
            d.Add(new FillPatternElement { NameV = "<Solid fill>", Solid = true });
            d.Add(new FillPatternElement { NameV = "Diagonal crosshatch" });

            var lt = d.Add(new LevelType { NameV = "8mm Head" });
            var l1 = d.Add(new Level { NameV = "Level 1", Elev = 0, TypeIdV = lt.Id });
            var l2 = d.Add(new Level { NameV = "Level 2", Elev = 4000 * Mm, TypeIdV = lt.Id });

            ViewFamilyType Vft(string n, ViewFamily f) => d.Add(new ViewFamilyType { NameV = n, ViewFamily = f });
            var plan = Vft("Floor Plan", ViewFamily.FloorPlan); Vft("Ceiling Plan", ViewFamily.CeilingPlan);
            var iso = Vft("3D View", ViewFamily.ThreeDimensional); Vft("Building Section", ViewFamily.Section);
            Vft("Drafting View", ViewFamily.Drafting); Vft("Schedule", ViewFamily.Schedule); Vft("Sheet", ViewFamily.Sheet);
            var v1 = ViewPlan.Create(d, plan.Id, l1.Id); ViewPlan.Create(d, plan.Id, l2.Id);
            View3D.CreateIsometric(d, iso.Id).NameV = "{3D}";
            d.Add(new ViewPlan { VT = ViewType.FloorPlan, TypeIdV = plan.Id, NameV = "Architectural Plan", Tmpl = true, ScaleV = 100, Detail = ViewDetailLevel.Medium });
            d.Active = v1;

            d.Add(new WallType { NameV = "Generic - 200mm", Thickness = 200 * Mm, MaterialIdV = mats[0].Id });
            d.Add(new WallType { NameV = "Interior - 100mm Partition", Thickness = 100 * Mm, MaterialIdV = mats[1].Id });
            d.Add(new FloorType { NameV = "Generic 300mm", Thickness = 300 * Mm, MaterialIdV = mats[0].Id });
            d.Add(new CeilingType { NameV = "Generic Ceiling", Thickness = 20 * Mm, MaterialIdV = mats[1].Id });
            d.Add(new RoofType { NameV = "Generic - 400mm", Thickness = 400 * Mm, MaterialIdV = mats[0].Id });
            d.Add(new PipeType { NameV = "Default" });
            d.Add(new PipingSystemType { NameV = "Domestic Cold Water" }); d.Add(new PipingSystemType { NameV = "Sanitary" });
            d.Add(new DuctType { NameV = "Default" });
            d.Add(new MechanicalSystemType { NameV = "Supply Air" }); d.Add(new MechanicalSystemType { NameV = "Return Air" });
            d.Add(new TextNoteType { NameV = "2.5mm Arial" }); d.Add(new TextNoteType { NameV = "3.5mm Arial" });

            void Fam(string family, string type, BuiltInCategory c, bool hosted, double w, double dep, double h, ElementId mat = null)
            {
                var f = d.Add(new Family { NameV = family });
                d.Add(new FamilySymbol { NameV = type, Cat = c, FamilyId = f.Id, Hosted = hosted, W = w * Mm, D = dep * Mm, H = h * Mm, MaterialIdV = mat });
            }
            Fam("Single-Flush", "0915 x 2134mm", BuiltInCategory.OST_Doors, true, 915, 200, 2134, mats[3].Id);
            Fam("Fixed", "0915 x 1220mm", BuiltInCategory.OST_Windows, true, 915, 200, 1220, mats[2].Id);
            Fam("Desk", "1525 x 762mm", BuiltInCategory.OST_Furniture, false, 1525, 762, 730, mats[3].Id);
            Fam("Generic Beam", "200 x 400mm", BuiltInCategory.OST_StructuralFraming, false, 200, 200, 400, mats[4].Id);
            Fam("A1 metric", "A1", BuiltInCategory.OST_TitleBlocks, false, 841, 0, 594);
            Fam("Wall Tag", "Standard", BuiltInCategory.OST_WallTags, false, 0, 0, 0);
            Fam("Door Tag", "Standard", BuiltInCategory.OST_DoorTags, false, 0, 0, 0);
            Fam("Window Tag", "Standard", BuiltInCategory.OST_WindowTags, false, 0, 0, 0);
            Fam("Room Tag", "Room Tag", BuiltInCategory.OST_RoomTags, false, 0, 0, 0);
            Fam("Multi-Category Tag", "Standard", BuiltInCategory.OST_MultiCategoryTags, false, 0, 0, 0);
            foreach (var t in d.Items.OfType<ElementType>().Where(t => t is not RevitLinkType)) t.Deletable = t is FamilySymbol || t is WallType || t is FloorType || t is TextNoteType;
            foreach (var e in d.Items.Where(e => e is View || e is Level || e is Material || e is FillPatternElement || e is ViewFamilyType || e is Family)) e.Deletable = e is not FillPatternElement && e is not ViewFamilyType;
            d.Loading = false; d.Data.Modified = false;
            return d;
        }
        /// <summary>Links <paramref name="linked"/> into <paramref name="host"/> at the given placement.</summary>
        internal static RevitLinkInstance Link(Document host, Document linked, Transform t)
        {
            host.Loading = true;
            var type = host.Add(new RevitLinkType { NameV = linked.Title + ".rvt", Linked = linked });
            var inst = host.Add(new RevitLinkInstance { NameV = linked.Title + ".rvt : 1", TypeIdV = type.Id, T = t });
            linked.IsLinked = true; host.Loading = false;
            return inst;
        }
    }
}
