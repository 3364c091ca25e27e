// Stand-in for the Navisworks API, not the API: a document opened from the stand-in's JSON model
// file, holding its models, selection, saved sets and viewpoints, camera, overrides and clash tests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches }
    public enum ViewpointProjection { Perspective, Orthographic }
    public enum ImageGenerationStyle { Scene }

    public class Document
    {
        public Document() { ActiveView = new View(this); }

        public string Title { get; private set; }
        public string FileName { get; private set; }
        public Units Units { get; private set; }
        public bool IsClear => Models.Count == 0;
        public ModelCollection Models { get; } = new ModelCollection();
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentSavedItems SelectionSets { get; } = new DocumentSavedItems();
        public DocumentSavedItems SavedViewpoints { get; } = new DocumentSavedItems();
        public Viewpoint CurrentViewpoint { get; } = new Viewpoint();
        public View ActiveView { get; }
        internal Autodesk.Navisworks.Api.Clash.DocumentClash ClashData { get; } = new Autodesk.Navisworks.Api.Clash.DocumentClash();

        /// <summary>
        /// Reads the JSON model file: a root item {name, class, units?, source?, children} where each item
        /// may carry box [minX,minY,minZ,maxX,maxY,maxZ], guid and props {category: {property: value}}.
        /// </summary>
        public void OpenFile(string fileName)
        {
            var json = JObject.Parse(File.ReadAllText(fileName));
            FileName = Path.GetFullPath(fileName);
            Title = Path.GetFileName(fileName);
            Units = (Units)Enum.Parse(typeof(Units), (string)json["units"] ?? "Meters", true);
            // Each call adds one more model and keeps any already loaded. In Navisworks, OpenFile
            // replaces the document's contents, and AppendFile is the call that adds a model.
            Models.Add(new Model { FileName = FileName, SourceFileName = (string)json["source"] ?? FileName, RootItem = ModelItem.FromJson(json, null) });
            ActiveView.Frame(Models.Select(m => m.RootItem));
        }

        /// <summary>
        /// This stub returns a blank bitmap of the requested size and ignores style and
        /// useCurrentView. Navisworks renders the scene into the image.
        /// </summary>
        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, bool useCurrentView) => new Bitmap(width, height);
    }

    public class Model
    {
        public string FileName { get; internal set; }
        public string SourceFileName { get; internal set; }
        public ModelItem RootItem { get; internal set; }
    }

    /// <summary>The document's models and the permanent overrides set on their items.</summary>
    public class ModelCollection : List<Model>
    {
        internal readonly Dictionary<ModelItem, Color> Colors = new Dictionary<ModelItem, Color>();
        internal readonly Dictionary<ModelItem, double> Transparencies = new Dictionary<ModelItem, double>();
        internal readonly HashSet<ModelItem> Hidden = new HashSet<ModelItem>();

        public void OverridePermanentColor(IEnumerable<ModelItem> items, Color color) { foreach (var i in items) Colors[i] = color; }
        public void OverridePermanentTransparency(IEnumerable<ModelItem> items, double transparency) { foreach (var i in items) Transparencies[i] = transparency; }
        public void ResetAllPermanentMaterials() { Colors.Clear(); Transparencies.Clear(); }

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden)
        {
            foreach (var i in items) { if (hidden) Hidden.Add(i); else Hidden.Remove(i); }
        }
    }

    public class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        internal double R { get; }
        internal double G { get; }
        internal double B { get; }
    }

    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
        public void CopyFrom(IEnumerable<ModelItem> items) => SelectedItems.CopyFrom(items);
        public void Clear() => SelectedItems.Clear();
    }

    /// <summary>A tree of saved items (selection sets or viewpoints) under a root folder.</summary>
    public class DocumentSavedItems
    {
        public FolderItem RootItem { get; } = new FolderItem();
        public void AddCopy(SavedItem item) => RootItem.Children.Add(item.Copy());
        public void Remove(SavedItem item) => Remove(RootItem, item);

        private static bool Remove(GroupItem group, SavedItem item) =>
            group.Children.Remove(item) || group.Children.OfType<GroupItem>().Any(g => Remove(g, item));
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Viewpoint
    {
        public Point3D Position { get; internal set; } = new Point3D(0, 0, 0);
        public ViewpointProjection Projection { get; internal set; }
        public double FocalDistance { get; internal set; }
        public bool HasLighting { get; internal set; }

        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();

        public void CopyFrom(Viewpoint other)
        {
            Position = other.Position; Projection = other.Projection;
            FocalDistance = other.FocalDistance; HasLighting = other.HasLighting;
        }
    }

    /// <summary>The view: framing puts the camera on a diagonal looking at the box of the items.</summary>
    public class View
    {
        private readonly Document _doc;
        internal View(Document doc) { _doc = doc; }

        public void FocusOnCurrentSelection() => Frame(_doc.CurrentSelection.SelectedItems);

        internal void Frame(IEnumerable<ModelItem> items)
        {
            var boxes = items.SelectMany(i => i.DescendantsAndSelf).Where(i => i.Box != null).Select(i => i.Box).ToList();
            if (boxes.Count == 0) return;
            var c = new double[3];
            double d = 0;
            for (int k = 0; k < 3; k++)
            {
                double lo = boxes.Min(b => b[k]), hi = boxes.Max(b => b[k + 3]);
                c[k] = (lo + hi) / 2;
                d = Math.Max(d, hi - lo);
            }
            var vp = _doc.CurrentViewpoint;
            vp.Position = new Point3D(c[0] + d, c[1] - d, c[2] + d);
            vp.FocalDistance = d * Math.Sqrt(3);
        }
    }
}
