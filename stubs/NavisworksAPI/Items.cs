// Stand-in for the Navisworks API, not the API: model items with their properties and boxes,
// searches over them, and the saved items (sets, viewpoints, folders) a document keeps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    public class ModelItem
    {
        private readonly List<ModelItem> _children = new List<ModelItem>();

        public string DisplayName { get; private set; }
        public string ClassName { get; private set; }
        public string ClassDisplayName => ClassName;
        public Guid InstanceGuid { get; private set; }
        public ModelItem Parent { get; private set; }
        public List<PropertyCategory> PropertyCategories { get; } = new List<PropertyCategory>();
        internal double[] Box { get; private set; }

        public IEnumerable<ModelItem> Descendants => _children.SelectMany(c => c.DescendantsAndSelf);
        public IEnumerable<ModelItem> DescendantsAndSelf => new[] { this }.Concat(Descendants);

        public IEnumerable<ModelItem> AncestorsAndSelf
        {
            get { for (var i = this; i != null; i = i.Parent) yield return i; }
        }

        /// <summary>Every item gets an "Item" category with its Name and Type, then the categories of its props.</summary>
        internal static ModelItem FromJson(JObject j, ModelItem parent)
        {
            var item = new ModelItem
            {
                DisplayName = (string)j["name"] ?? "",
                ClassName = (string)j["class"] ?? "",
                InstanceGuid = j["guid"] != null ? Guid.Parse((string)j["guid"]) : Guid.Empty,
                Parent = parent,
                Box = j["box"]?.ToObject<double[]>()
            };
            var itemCat = new PropertyCategory("Item");
            itemCat.Properties.Add(new DataProperty("Name", item.DisplayName));
            itemCat.Properties.Add(new DataProperty("Type", item.ClassName));
            item.PropertyCategories.Add(itemCat);
            foreach (var cat in (j["props"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var pc = item.PropertyCategories.FirstOrDefault(c => c.DisplayName == cat.Name);
                if (pc == null) item.PropertyCategories.Add(pc = new PropertyCategory(cat.Name));
                foreach (var p in ((JObject)cat.Value).Properties())
                    pc.Properties.Add(new DataProperty(p.Name, Convert.ToString(((JValue)p.Value).Value, CultureInfo.InvariantCulture)));
            }
            foreach (JObject c in (j["children"] as JArray) ?? new JArray()) item._children.Add(FromJson(c, item));
            return item;
        }
    }

    public class ModelItemCollection : List<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) : base(items) { }
        internal bool ReadOnly;
        public void CopyFrom(IEnumerable<ModelItem> items) { SavedItem.Check(ReadOnly); var copy = items.ToList(); Clear(); AddRange(copy); }
    }

    public class PropertyCategory
    {
        internal PropertyCategory(string name) { DisplayName = name; }
        public string DisplayName { get; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }

    public class DataProperty
    {
        internal DataProperty(string name, string value) { DisplayName = name; Value = VariantData.FromDisplayString(value); }
        public string DisplayName { get; }
        public VariantData Value { get; }
    }

    /// <summary>
    /// Only display text is kept, so every value here, numeric or not, is text and is compared as
    /// text. A Navisworks VariantData carries a typed value.
    /// </summary>
    public class VariantData
    {
        private readonly string _text;
        private VariantData(string text) { _text = text; }
        public static VariantData FromDisplayString(string text) => new VariantData(text);
        public string ToDisplayString() => _text;
    }

    public enum SearchLocations { DescendantsAndSelf }

    /// <summary>The items a search starts from; SelectAll starts it from every model's root.</summary>
    public class SearchSelection
    {
        internal bool All { get; private set; }
        public void SelectAll() => All = true;
    }

    public class Search
    {
        public SearchSelection Selection { get; } = new SearchSelection();
        public SearchLocations Locations { get; set; }
        public List<SearchCondition> SearchConditions { get; } = new List<SearchCondition>();

        /// <summary>Every item under the start items that meets all conditions, in model order.</summary>
        public ModelItemCollection FindAll(Document doc, bool immediateSelection)
        {
            var from = Selection.All ? doc.Models.SelectMany(m => m.RootItem.DescendantsAndSelf) : Enumerable.Empty<ModelItem>();
            return new ModelItemCollection(from.Where(i => SearchConditions.All(c => c.Matches(i))));
        }
    }

    /// <summary>A property found by category and property display name, optionally whose value equals a
    /// given one or matches a pattern where * stands for any text, ignoring case.</summary>
    public class SearchCondition
    {
        private readonly string _category, _property;
        private readonly Regex _value;

        private SearchCondition(string category, string property, Regex value) { _category = category; _property = property; _value = value; }

        public static SearchCondition HasPropertyByDisplayName(string category, string property) => new SearchCondition(category, property, null);

        public SearchCondition EqualValue(VariantData value) => Pattern(Regex.Escape(value.ToDisplayString() ?? ""));

        public SearchCondition DisplayStringWildcard(string pattern) => Pattern(Regex.Escape(pattern ?? "").Replace(@"\*", ".*"));

        private SearchCondition Pattern(string regex) => new SearchCondition(_category, _property,
            new Regex("^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));

        internal bool Matches(ModelItem item) => item.PropertyCategories
            .Where(c => string.Equals(c.DisplayName, _category, StringComparison.OrdinalIgnoreCase))
            .SelectMany(c => c.Properties)
            .Any(p => string.Equals(p.DisplayName, _property, StringComparison.OrdinalIgnoreCase)
                      && (_value == null || _value.IsMatch(p.Value.ToDisplayString() ?? "")));
    }

    public class SavedItem
    {
        public string DisplayName { get; set; }
        internal virtual SavedItem Copy() => (SavedItem)MemberwiseClone();
        /// <summary>A copy the caller owns and may edit, for the document's edit methods.</summary>
        public SavedItem CreateCopy() { var c = Copy(); c.SetReadOnly(false); return c; }

        /// <summary>What the document holds is read-only: it changes only through the document's edit methods.</summary>
        internal bool ReadOnly;
        internal virtual void SetReadOnly(bool on) => ReadOnly = on;
        internal static void Check(bool readOnly) { if (readOnly) throw new InvalidOperationException("The object is read-only; edit it through the document."); }
    }

    public class GroupItem : SavedItem
    {
        public List<SavedItem> Children { get; private set; } = new List<SavedItem>();

        internal override SavedItem Copy()
        {
            var g = (GroupItem)base.Copy();
            g.Children = Children.Select(c => c.Copy()).ToList();
            return g;
        }

        internal override void SetReadOnly(bool on) { base.SetReadOnly(on); foreach (var c in Children) c.SetReadOnly(on); }
    }

    public class FolderItem : GroupItem { }

    /// <summary>Either an explicit list of items or a search run again whenever it is resolved.</summary>
    public class SelectionSet : SavedItem
    {
        public SelectionSet() { }
        public SelectionSet(Search search) { Search = search; }
        public Search Search { get; }
        public bool HasSearch => Search != null;
        public ModelItemCollection ExplicitModelItems { get; private set; } = new ModelItemCollection();

        internal override SavedItem Copy()
        {
            var s = (SelectionSet)base.Copy();
            s.ExplicitModelItems = new ModelItemCollection(ExplicitModelItems);
            return s;
        }
    }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint; }
        public Viewpoint Viewpoint { get; private set; }

        internal override SavedItem Copy()
        {
            var v = (SavedViewpoint)base.Copy();
            v.Viewpoint = Viewpoint.CreateCopy();
            return v;
        }
    }

    public class SavedItemReference
    {
        internal SavedItemReference(SavedItem item) { Item = item; }
        internal SavedItem Item { get; }
    }
}
