// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: InternalsVisibleTo("RevitHost")]
[assembly: InternalsVisibleTo("ZALLARIA.Tests")]

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long value) { Value = value; }
        public ElementId(int value) : this((long)value) { }
        public ElementId(BuiltInCategory c) : this((long)c) { }
        public ElementId(BuiltInParameter p) : this((long)p) { }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public bool Equals(ElementId o) => o is not null && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId o) => Value.CompareTo(o?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string id) { TypeId = id; }
        public string TypeId { get; }
        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => (TypeId ?? "").GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }
    public static class SpecTypeId
    {
        /// <summary>
        /// These ids carry no version suffix. Revit's TypeId strings end in a version number, so
        /// they differ from these.
        /// </summary>
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length");
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area");
        public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume");
        public static ForgeTypeId Number { get; } = new("autodesk.spec:number");
        public static class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:int"); }
        public static class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:string"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:bool"); }
        public static ForgeTypeId Reference { get; } = new("autodesk.spec:reference");
        internal static ForgeTypeId Of(StorageType st) => st switch { StorageType.String => String.Text, StorageType.Integer => Int.Integer, StorageType.ElementId => Reference, _ => Number };
    }
    public static class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new("autodesk.parameter.group:data");
        internal static ForgeTypeId Other { get; } = new("autodesk.parameter.group:other");
    }
    public static class LabelUtils
    {
        /// <summary>
        /// The label is the id's text after the colon with its first letter upper-cased; for
        /// example, autodesk.parameter.group:data gives Data. A null or empty id gives Other. Revit
        /// returns its own localized label for the group instead.
        /// </summary>
        public static string GetLabelForGroup(ForgeTypeId g) => g == null || g.Empty() ? "Other" : char.ToUpper(g.TypeId.Split(':').Last()[0]) + g.TypeId.Split(':').Last().Substring(1);
    }

    public abstract class Definition
    {
        public string Name { get; internal set; }
        internal ForgeTypeId Spec, Group;
        public ForgeTypeId GetDataType() => Spec;
        public ForgeTypeId GetGroupTypeId() => Group ?? GroupTypeId.Other;
    }
    public class InternalDefinition : Definition { public BuiltInParameter BuiltInParameter { get; internal set; } }

    public class Parameter
    {
        internal Element Owner; internal object Val; internal Func<object> Calc; internal bool RO;
        internal BuiltInParameter Bip;
        public Definition Definition { get; internal set; }
        public StorageType StorageType { get; internal set; }
        public ElementId Id { get; internal set; }
        public Element Element => Owner;
        public bool IsReadOnly => RO || Calc != null;
        internal bool IsShared;
        internal Guid GUID;
        public bool HasValue => Current != null;
        object Current => Calc != null ? Calc() : Val;
        public string AsString() => StorageType == StorageType.String ? (string)Current : null;
        public int AsInteger() => Current is int i ? i : 0;
        public double AsDouble() => Current is double d ? d : 0;
        public ElementId AsElementId() => Current as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Unlike Revit, this ignores the document's display units. Lengths, stored in feet, always
        /// show as whole millimetres, so 1.0 gives 305 mm. Areas always show in square metres with
        /// at most two decimals, and other doubles show plain with up to three decimals.
        /// </summary>
        internal string AsValueString() => StorageType switch
        {
            StorageType.Double when Definition.Spec == SpecTypeId.Length => Math.Round(AsDouble() * 304.8) + " mm",
            StorageType.Double when Definition.Spec == SpecTypeId.Area => (AsDouble() * 0.09290304).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m²",
            StorageType.Double => AsDouble().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            StorageType.Integer => AsInteger().ToString(),
            StorageType.ElementId => Owner?.Document?.GetElement(AsElementId())?.Name ?? AsElementId().ToString(),
            _ => AsString(),
        };
        bool Put(object v, StorageType st)
        {
            if (StorageType != st) throw new InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (Owner != null && !Owner.ParamSetOk(this, v)) throw new ArgumentException("The value '" + v + "' is already in use.");
            Owner?.Document?.Guard(); Owner?.Document?.Touch();
            Val = v; Owner?.ParamChanged(this); return true;
        }
        public bool Set(string v) => Put(v, StorageType.String);
        public bool Set(int v) => Put(v, StorageType.Integer);
        public bool Set(double v) => Put(v, StorageType.Double);
        public bool Set(ElementId v) => Put(v, StorageType.ElementId);
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items;
        internal ParameterSet(IEnumerable<Parameter> items) { Items = items.ToList(); }
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class Category
    {
        static readonly Dictionary<BuiltInCategory, Category> All = new();
        static readonly Dictionary<string, string> Names = new()
        {
            ["DuctCurves"] = "Ducts", ["PipeCurves"] = "Pipes", ["StairsRailing"] = "Railings", ["SpecialityEquipment"] = "Specialty Equipment",
            ["GenericModel"] = "Generic Models", ["CurtainWallPanels"] = "Curtain Panels", ["Conduit"] = "Conduits", ["RvtLinks"] = "RVT Links",
            ["IOSModelGroups"] = "Model Groups", ["StructuralFoundation"] = "Structural Foundations", ["DuctSystem"] = "Duct Systems", ["PipingSystem"] = "Piping Systems",
        };
        internal static readonly HashSet<BuiltInCategory> Annotation = new()
        {
            BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Views, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_WallTags, BuiltInCategory.OST_DoorTags,
            BuiltInCategory.OST_WindowTags, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_GenericAnnotation, BuiltInCategory.OST_Schedules, BuiltInCategory.OST_ScheduleGraphics,
        };
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public BuiltInCategory BuiltInCategory { get; private set; }
        /// <summary>
        /// Only the categories listed in Annotation count as annotation, and every other category
        /// counts as model. Revit also has analytical and internal category types.
        /// </summary>
        public CategoryType CategoryType => Annotation.Contains(BuiltInCategory) ? CategoryType.Annotation : CategoryType.Model;
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        internal static Category Of(BuiltInCategory c)
        {
            if (c == BuiltInCategory.INVALID) return null;
            lock (All)
            {
                if (All.TryGetValue(c, out var cat)) return cat;
                var raw = c.ToString().Substring(4);
                // The name comes from the enum name with its four-character prefix dropped. It is
                // taken from the table above if listed there; otherwise a space goes before each
                // capital that follows a lowercase letter, so OST_StructuralColumns gives
                // Structural Columns. Revit uses its own localized names, which can differ.
                var name = Names.TryGetValue(raw, out var n) ? n : System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
                return All[c] = new Category { Id = new ElementId(c), Name = name, BuiltInCategory = c };
            }
        }
        public static Category GetCategory(Document doc, BuiltInCategory c) => Of(c);
        public static Category GetCategory(Document doc, ElementId id) => Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value) ? Of((BuiltInCategory)(int)id.Value) : null;
        internal static IEnumerable<BuiltInCategory> Known => Enum.GetValues<BuiltInCategory>().Where(c => c != BuiltInCategory.INVALID);
    }
    public enum CategoryType { Model, Annotation }
    public class CategorySet : IEnumerable
    {
        internal readonly List<Category> Items = new();
        public bool Insert(Category c) { if (c == null || Items.Contains(c)) return false; Items.Add(c); return true; }
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Copies an element's own state (not other elements) so a rollback can put it back.</summary>
    internal static class StateCopy
    {
        static readonly Dictionary<Type, FieldInfo[]> Fields = new();
        internal static FieldInfo[] Of(Type t)
        {
            lock (Fields)
            {
                if (Fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return Fields[t] = list.ToArray();
            }
        }
        internal static object Dup(object v)
        {
            if (v == null || v is string || v is Element || v is Document || v is Delegate || v is Type || v is XYZ || v is ElementId || v is Curve || v is ForgeTypeId || v is Category) return v;
            var t = v.GetType();
            if (t.IsValueType) return v;
            if (v is IDictionary d)
            {
                var n = (IDictionary)Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v));
                foreach (DictionaryEntry e in d) n[e.Key] = Dup(e.Value);
                return n;
            }
            if (v is IList l && t.IsGenericType) { var n = (IList)Activator.CreateInstance(t); foreach (var x in l) n.Add(Dup(x)); return n; }
            if (v is IEnumerable && t.IsGenericType) return Activator.CreateInstance(t, v, t.GetProperty("Comparer").GetValue(v));
            if (t.Assembly != typeof(Element).Assembly) return v;
            return Clone(v);
        }
        internal static object Clone(object v)
        {
            var c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            foreach (var f in Of(v.GetType())) f.SetValue(c, Dup(f.GetValue(c)));
            return c;
        }
        internal static object[] Save(object o) => Of(o.GetType()).Select(f => Dup(f.GetValue(o))).ToArray();
        internal static void Load(object o, object[] s) { var fs = Of(o.GetType()); for (int i = 0; i < fs.Length; i++) fs[i].SetValue(o, Dup(s[i])); }
    }

    public enum TransactionStatus { Started, RolledBack, Committed }
    internal sealed class DocState
    {
        internal List<Element> List; internal Dictionary<Element, object[]> States; internal object[] DocFields;
        internal DocState(Document d) { List = d.Items.ToList(); States = List.ToDictionary(e => e, StateCopy.Save); DocFields = StateCopy.Save(d.Data); }
        internal void Restore(Document d)
        {
            d.Items.Clear(); d.Items.AddRange(List);
            foreach (var kv in States) StateCopy.Load(kv.Key, kv.Value);
            StateCopy.Load(d.Data, DocFields);
        }
    }
    public class Transaction : IDisposable
    {
        readonly Document _doc; DocState _state; TransactionStatus _status;
        public Transaction(Document doc) : this(doc, "") { }
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }
        public string Name { get; }
        public TransactionStatus Start()
        {
            if (_doc.Open != null) throw new InvalidOperationException("A transaction is already open in this document.");
            _state = new DocState(_doc); _doc.Open = this; return _status = TransactionStatus.Started;
        }
        /// <summary>
        /// The name is ignored here. In Revit, Start(string) gives the transaction that name.
        /// </summary>
        public TransactionStatus Start(string name) => Start();
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _doc.Open = null; _doc.Regenerate(); return _status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
            _state.Restore(_doc); _doc.Open = null; return _status = TransactionStatus.RolledBack;
        }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
    public class SubTransaction : IDisposable
    {
        readonly Document _doc; DocState _state; bool _open;
        public SubTransaction(Document doc) { _doc = doc; }
        /// <summary>
        /// This starts without checking for an open transaction. Revit throws unless a transaction
        /// is already open in the document.
        /// </summary>
        public TransactionStatus Start() { _state = new DocState(_doc); _open = true; return TransactionStatus.Started; }
        public TransactionStatus Commit() { _open = false; return TransactionStatus.Committed; }
        public TransactionStatus RollBack() { _state.Restore(_doc); _open = false; return TransactionStatus.RolledBack; }
        public void Dispose() { if (_open) RollBack(); }
    }
    public class TransactionGroup : IDisposable
    {
        readonly Document _doc; DocState _state; TransactionStatus _status;
        public TransactionGroup(Document doc) : this(doc, "") { }
        /// <summary>
        /// The name is dropped here. In Revit it becomes the group's name.
        /// </summary>
        public TransactionGroup(Document doc, string name) { _doc = doc; }
        public TransactionStatus Start() { _state = new DocState(_doc); return _status = TransactionStatus.Started; }
        public TransactionStatus Start(string name) => Start();
        public TransactionStatus Commit() => _status = TransactionStatus.Committed;
        /// <summary>
        /// This keeps the changes exactly as Commit does. In Revit, Assimilate merges the group's
        /// transactions into a single undo item.
        /// </summary>
        public TransactionStatus Assimilate() => _status = TransactionStatus.Committed;
        public TransactionStatus RollBack() { _doc.Open = null; _state.Restore(_doc); return _status = TransactionStatus.RolledBack; }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
