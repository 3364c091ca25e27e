// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>Document-level state that a rollback restores along with the elements.</summary>
    internal class DocData
    {
        internal long NextId = 300000;
        internal bool Modified;
        internal Dictionary<string, (Definition def, Binding bind)> Bindings = new();
        internal List<Workset> Worksets = new();
    }

    public class Document
    {
        internal readonly List<Element> Items = new();
        internal DocData Data = new();
        internal Transaction Open;
        internal View Active;
        internal List<ElementId> Selected = new(), Shown = new();
        internal Document(Application app, string title) { Application = app; Title = title; Create = new Creation.Document(this); }
        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; } = "";
        public bool IsLinked { get; internal set; }
        public bool IsWorkshared => Data.Worksets.Count > 0;
        public Creation.Document Create { get; }
        public View ActiveView => Active;
        public ProjectInfo ProjectInformation => Items.OfType<ProjectInfo>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation => Items.OfType<ProjectLocation>().FirstOrDefault();
        public ProjectLocationSet ProjectLocations => new ProjectLocationSet(Items.OfType<ProjectLocation>());
        public BindingMap ParameterBindings => new BindingMap(this);
        public override string ToString() => Title;

        internal void Touch() { Data.Modified = true; }
        internal void Guard() { if (Open == null && !Loading) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction."); }
        internal bool Loading;
        internal T Add<T>(T e) where T : Element
        {
            Guard();
            e.Doc = this; e.Id = new ElementId(++Data.NextId); e.Uid = Guid.NewGuid().ToString() + "-" + e.Id.Value.ToString("x8");
            e.Init(); Items.Add(e); Touch(); return e;
        }
        public Element GetElement(ElementId id) => id == null || id == ElementId.InvalidElementId ? null : Items.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => Items.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);
        public ICollection<ElementId> Delete(ElementId id)
        {
            Guard();
            var gone = new List<Element>();
            void Drop(Element e)
            {
                if (e == null || gone.Contains(e)) return;
                gone.Add(e);
                foreach (var d in Items.Where(x => !gone.Contains(x) && x.DependsOn(e)).ToList()) Drop(d);
            }
            var el = GetElement(id);
            if (el == null) throw new ArgumentException("The element does not exist in the document.");
            if (!el.Deletable) throw new ArgumentException("The element " + id + " cannot be deleted.");
            Drop(el);
            foreach (var e in gone) { Items.Remove(e); e.Gone = true; }
            foreach (var e in Items) e.Forget(gone);
            Touch();
            return gone.Select(e => e.Id).ToList();
        }
        public ICollection<ElementId> Delete(ICollection<ElementId> ids) => ids.ToList().Where(i => GetElement(i) != null).SelectMany(Delete).Distinct().ToList();
        /// <summary>
        /// Only rooms are recomputed here, whereas Revit regenerates every element that needs it.
        /// </summary>
        public void Regenerate() { foreach (var r in Items.OfType<Architecture.Room>().ToList()) r.Compute(); }
        public IList<FailureMessage> GetWarnings() => Warnings.Of(this);
        public ISet<ElementId> GetUnusedElements(ISet<ElementId> categories)
        {
            var used = new HashSet<ElementId>(Items.Where(e => e is not ElementType).SelectMany(e => new[] { e.GetTypeId(), (e as FamilyInstance)?.Symbol?.Family?.Id, e.LevelId }).Where(i => i != null));
            foreach (var fs in Items.OfType<FamilySymbol>().Where(s => used.Contains(s.Id)).ToList()) used.Add(fs.Family.Id);
            foreach (var v in Items.OfType<View>()) used.Add(v.GetTypeId());
            // The last type of a built-in kind (a wall type...) stays: the kind needs one.
            bool Last(Element e) => e is ElementType && e is not FamilySymbol && Items.Count(x => x.GetType() == e.GetType() && x.Cat == e.Cat) == 1;
            var unused = Items.Where(e => (e is ElementType || e is Family || e is Material) && e.Deletable && !Last(e) && !used.Contains(e.Id) && !Items.Any(x => x.Uses(e)))
                .Where(e => categories == null || categories.Count == 0 || (e.Category != null && categories.Contains(e.Category.Id)));
            return new HashSet<ElementId>(unused.Select(e => e.Id));
        }
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
        /// <summary>
        /// The save flag is ignored and nothing is written, unlike Revit, which saves the document
        /// first when the flag is true.
        /// </summary>
        public bool Close(bool save) { Application.Close(this); return true; }
        public bool Close() => Close(false);

        /// <summary>
        /// None of these export methods make a real export: each writes a one-line text file naming
        /// the format, the document title and any view names, where Revit writes files in the
        /// chosen format.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) { Exporter.Write(this, folder, options?.FileName ?? Title, viewIds.Select(GetElement).OfType<View>(), "pdf", options?.Combine ?? false); return true; }
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) { Exporter.Write(this, folder, name, views.Select(GetElement).OfType<View>(), "dwg", false); return true; }
        public string Export(string folder, string name, IFCExportOptions options) { Exporter.Write(this, folder, name, null, "ifc", true); return null; }
        public void Export(string folder, string name, NavisworksExportOptions options) => Exporter.Write(this, folder, name, null, "nwc", true);
        public void ExportImage(ImageExportOptions o) => Exporter.Image(this, o);
    }

    internal static class Exporter
    {
        internal static void Write(Document doc, string folder, string name, IEnumerable<View> views, string ext, bool combine)
        {
            Directory.CreateDirectory(folder);
            var list = views?.ToList();
            if (list == null || list.Count == 0 || combine)
                File.WriteAllText(Path.Combine(folder, Path.ChangeExtension(name, ext)), ext.ToUpperInvariant() + " " + doc.Title + (list == null ? "" : ": " + string.Join(", ", list.Select(v => v.Name))) + "\n");
            else
                foreach (var v in list)
                    File.WriteAllText(Path.Combine(folder, name + "-" + Safe(v.Name) + "." + ext), ext.ToUpperInvariant() + " " + doc.Title + ": " + v.Name + "\n");
        }
        static string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        internal static void Image(Document doc, ImageExportOptions o)
        {
            var views = o.ExportRange == ExportRange.SetOfViews ? o.Views.Select(doc.GetElement).OfType<View>().ToList() : new List<View> { doc.ActiveView };
            var dir = Path.GetDirectoryName(o.FilePath); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            foreach (var v in views)
            {
                var path = views.Count == 1 && o.ExportRange != ExportRange.SetOfViews ? o.FilePath : o.FilePath + " - " + Safe(v.Name);
                // Each image is a blank white PNG whose height is three quarters of the pixel size
                // (at least 1), whatever the view shows, whereas Revit renders the view.
                Bitmap.WriteBlank(Path.ChangeExtension(path, "png"), o.PixelSize, Math.Max(1, o.PixelSize * 3 / 4));
            }
        }
    }

    /// <summary>Blank white PNG images of a given size.</summary>
    internal static class Bitmap
    {
        internal static void WriteBlank(string path, int w, int h)
        {
            if (w <= 0) w = 1;
            using var ms = new MemoryStream();
            void Chunk(string type, byte[] data)
            {
                var t = System.Text.Encoding.ASCII.GetBytes(type);
                ms.Write(BE((uint)data.Length)); ms.Write(t); ms.Write(data); ms.Write(BE(Crc(t.Concat(data).ToArray())));
            }
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk("IHDR", BE((uint)w).Concat(BE((uint)h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            var raw = new byte[(w * 3 + 1) * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w * 3; x++) raw[y * (w * 3 + 1) + 1 + x] = 255;
            using (var z = new MemoryStream())
            {
                using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Fastest, true)) zs.Write(raw);
                Chunk("IDAT", z.ToArray());
            }
            Chunk("IEND", Array.Empty<byte>());
            File.WriteAllBytes(path, ms.ToArray());
        }
        static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        static uint Crc(byte[] d)
        {
            uint c = 0xffffffff;
            foreach (var b in d) { c ^= b; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1; }
            return ~c;
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string m) : base(m) { } }
    public class InvalidObjectException : InvalidOperationException { public InvalidObjectException(string m) : base(m) { } }
}
