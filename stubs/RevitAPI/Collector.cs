// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document _doc; readonly List<Func<Element, bool>> _tests = new(); readonly IEnumerable<Element> _pool;
        public FilteredElementCollector(Document doc) { _doc = doc; _pool = doc.Items; }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            _doc = doc;
            var v = doc.GetElement(viewId) as View ?? throw new ArgumentException("The view does not exist.");
            _pool = doc.Items.Where(v.Shows);
        }
        /// <summary>
        /// An empty ids collection gives a collector over no elements here. Revit throws
        /// ArgumentException for an empty ids collection.
        /// </summary>
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids) { _doc = doc; var set = new HashSet<ElementId>(ids); _pool = doc.Items.Where(e => set.Contains(e.Id)); }
        FilteredElementCollector With(Func<Element, bool> t) { _tests.Add(t); return this; }
        public FilteredElementCollector OfClass(Type t) => With(t.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory c) => With(e => e.Cat == c);
        public FilteredElementCollector WhereElementIsElementType() => With(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => With(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter f) => With(f.Passes);
        /// <summary>
        /// With no filter added, this returns every element in the pool. Revit throws
        /// InvalidOperationException when a collector with no filter applied is iterated or
        /// queried.
        /// </summary>
        IEnumerable<Element> Run() => _pool.Where(e => _tests.All(t => t(e))).ToList();
        public IList<Element> ToElements() => Run().ToList();
        public Element FirstElement() => Run().FirstOrDefault();
        public int GetElementCount() => Run().Count();
        public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ElementFilter
    {
        internal abstract bool Test(Element e);
        internal bool Inverted;
        internal bool Passes(Element e) => Test(e) != Inverted;
    }
    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> _c;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats) { _c = cats.Select(c => (long)c).ToHashSet(); }
        public ElementMulticategoryFilter(ICollection<ElementId> cats) { _c = cats.Select(c => c.Value).ToHashSet(); }
        internal override bool Test(Element e) => e.Cat != BuiltInCategory.INVALID && _c.Contains((long)e.Cat);
    }
    public class ElementWorksetFilter : ElementFilter
    {
        readonly WorksetId _w;
        public ElementWorksetFilter(WorksetId w) { _w = w; }
        internal override bool Test(Element e) => e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) != null && e.WorksetId == _w;
    }
    public class ElementParameterFilter : ElementFilter
    {
        readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) { _rules = new() { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        internal override bool Test(Element e) => _rules.All(r => r.Holds(e));
    }

    /// <summary>A test on one parameter's value, found by the parameter's id.</summary>
    public class FilterRule
    {
        internal ElementId Param; internal Func<Parameter, bool> Check;
        internal bool Holds(Element e)
        {
            var p = e.Params.FirstOrDefault(x => x.Id == Param)
                ?? (e.Doc?.GetElement(e.GetTypeId())?.Params.FirstOrDefault(x => x.Id == Param));
            return p != null && p.HasValue && Check(p);
        }
    }
    public static class ParameterFilterRuleFactory
    {
        static FilterRule R(ElementId p, Func<Parameter, bool> c) => new FilterRule { Param = p, Check = c };
        static int Cmp(Parameter p, string v) => string.Compare(p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(), v, StringComparison.OrdinalIgnoreCase);
        static double Num(Parameter p) => p.StorageType == StorageType.Double ? p.AsDouble() : p.StorageType == StorageType.Integer ? p.AsInteger() : p.AsElementId().Value;
        public static FilterRule CreateEqualsRule(ElementId p, string v) => R(p, x => Cmp(x, v) == 0);
        public static FilterRule CreateNotEqualsRule(ElementId p, string v) => R(p, x => Cmp(x, v) != 0);
        public static FilterRule CreateContainsRule(ElementId p, string v) => R(p, x => (x.AsString() ?? "").IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
        public static FilterRule CreateGreaterRule(ElementId p, string v) => R(p, x => Cmp(x, v) > 0);
        public static FilterRule CreateLessRule(ElementId p, string v) => R(p, x => Cmp(x, v) < 0);
        public static FilterRule CreateEqualsRule(ElementId p, int v) => R(p, x => Num(x) == v);
        public static FilterRule CreateNotEqualsRule(ElementId p, int v) => R(p, x => Num(x) != v);
        public static FilterRule CreateGreaterRule(ElementId p, int v) => R(p, x => Num(x) > v);
        public static FilterRule CreateLessRule(ElementId p, int v) => R(p, x => Num(x) < v);
        public static FilterRule CreateEqualsRule(ElementId p, double v, double eps) => R(p, x => Math.Abs(Num(x) - v) <= eps);
        public static FilterRule CreateNotEqualsRule(ElementId p, double v, double eps) => R(p, x => Math.Abs(Num(x) - v) > eps);
        public static FilterRule CreateGreaterRule(ElementId p, double v, double eps) => R(p, x => Num(x) > v + eps);
        public static FilterRule CreateLessRule(ElementId p, double v, double eps) => R(p, x => Num(x) < v - eps);
        public static FilterRule CreateEqualsRule(ElementId p, ElementId v) => R(p, x => x.AsElementId() == v);
    }
    public class ParameterFilterElement : Element
    {
        internal List<ElementId> Cats = new(); internal ElementFilter Filter;
        public static ParameterFilterElement Create(Document doc, string name, ICollection<ElementId> categories)
        {
            if (doc.Items.OfType<ParameterFilterElement>().Any(f => f.Name == name)) throw new ArgumentException("A filter named '" + name + "' already exists.");
            return doc.Add(new ParameterFilterElement { NameV = name, Cats = categories.ToList() });
        }
        public bool SetElementFilter(ElementFilter f) { Doc.Guard(); Filter = f; return true; }
        internal bool Selects(Element e) => e.Cat != BuiltInCategory.INVALID && Cats.Contains(new ElementId(e.Cat)) && (Filter == null || Filter.Passes(e));
    }

    public enum WorksetKind { UserWorkset }
    public class Workset
    {
        internal Workset(int id, string name) { Id = new WorksetId(id); Name = name; }
        public WorksetId Id { get; }
        public string Name { get; internal set; }
        /// <summary>
        /// Kind, IsOpen, IsEditable and Owner are fixed here, so every workset is an open, editable
        /// user workset with no owner. In Revit these follow the workset's actual kind and state.
        /// </summary>
        public WorksetKind Kind => WorksetKind.UserWorkset;
        public bool IsOpen => true;
        public bool IsEditable => true;
        internal bool IsDefaultWorkset;
        public string Owner => "";
    }
    public class WorksetTable
    {
        readonly Document _doc;
        internal WorksetTable(Document d) { _doc = d; }
        public Workset GetWorkset(WorksetId id) => _doc.Data.Worksets.FirstOrDefault(w => w.Id == id);
    }
    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        readonly Document _doc; WorksetKind? _kind;
        public FilteredWorksetCollector(Document doc) { _doc = doc; }
        public FilteredWorksetCollector OfKind(WorksetKind k) { _kind = k; return this; }
        public IList<Workset> ToWorksets() => this.ToList();
        public IEnumerator<Workset> GetEnumerator() => _doc.Data.Worksets.Where(w => _kind == null || w.Kind == _kind).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
