// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
namespace Autodesk.Revit.DB
{
    public enum SectionType { Header, Body }
    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, EndsWith }
    internal enum ScheduleFieldType { Instance, ElementType, Count }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int v) { IntegerValue = v; }
        internal int IntegerValue;
        public override bool Equals(object o) => o is ScheduleFieldId f && f.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }
    public class SchedulableField
    {
        internal SchedulableField(string name, ScheduleFieldType t) { Name = name; FieldType = t; }
        internal string Name;
        internal ScheduleFieldType FieldType;
        public string GetName(Document doc) => Name;
    }
    public class ScheduleField
    {
        internal ScheduleField(int id, SchedulableField f) { FieldId = new ScheduleFieldId(id); Name = f.Name; FieldType = f.FieldType; ColumnHeading = f.Name; }
        internal string Name;
        public ScheduleFieldId FieldId { get; }
        internal ScheduleFieldType FieldType;
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public string GetName() => Name;
    }
    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId id, ScheduleFilterType t, string value) { FieldId = id; FilterType = t; Value = value; }
        internal ScheduleFieldId FieldId; internal ScheduleFilterType FilterType; internal string Value;
        internal bool Keeps(string cell)
        {
            double.TryParse(cell?.Split(' ')[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var a);
            double.TryParse(Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var b);
            var c = StringComparison.OrdinalIgnoreCase; cell ??= "";
            return FilterType switch
            {
                ScheduleFilterType.Equal => string.Equals(cell, Value, c), ScheduleFilterType.NotEqual => !string.Equals(cell, Value, c),
                ScheduleFilterType.Contains => cell.IndexOf(Value, c) >= 0, ScheduleFilterType.NotContains => cell.IndexOf(Value, c) < 0,
                ScheduleFilterType.BeginsWith => cell.StartsWith(Value, c), ScheduleFilterType.EndsWith => cell.EndsWith(Value, c),
                ScheduleFilterType.GreaterThan => a > b, ScheduleFilterType.GreaterThanOrEqual => a >= b,
                ScheduleFilterType.LessThan => a < b, ScheduleFilterType.LessThanOrEqual => a <= b, _ => true,
            };
        }
    }
    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId id) { FieldId = id; }
        internal ScheduleFieldId FieldId;
    }
    public class ScheduleDefinition
    {
        internal ViewSchedule Owner; internal List<ScheduleField> Fields = new(); internal List<ScheduleFilter> FiltersV = new(); internal List<ScheduleSortGroupField> Sorts = new();
        internal int Next;
        /// <summary>
        /// The flag is kept, but Table never reads it, so the body always has one row per element;
        /// in Revit an unitemized schedule merges rows that share their sorting and grouping
        /// values.
        /// </summary>
        public bool IsItemized { get; set; } = true;
        public IList<SchedulableField> GetSchedulableFields()
        {
            var els = Owner.Rows();
            var names = new List<(string, ScheduleFieldType)> { ("Family and Type", ScheduleFieldType.ElementType), ("Count", ScheduleFieldType.Count) };
            // Fields come from the parameters of elements now in the category, so an empty
            // category offers only the fixed names; Revit offers a category's fields whether or
            // not it has any elements.
            foreach (var e in els) foreach (var p in e.Params) if (!names.Any(n => n.Item1 == p.Definition.Name)) names.Add((p.Definition.Name, ScheduleFieldType.Instance));
            foreach (var t in els.Select(e => Owner.Doc.GetElement(e.GetTypeId())).Where(t => t != null).Distinct())
                foreach (var p in t.Params) if (!names.Any(n => n.Item1 == p.Definition.Name)) names.Add((p.Definition.Name, ScheduleFieldType.ElementType));
            foreach (var n in new[] { "Type", "Comments", "Mark" }) if (!names.Any(x => x.Item1 == n)) names.Add((n, ScheduleFieldType.Instance));
            return names.Select(n => new SchedulableField(n.Item1, n.Item2)).ToList();
        }
        public ScheduleField AddField(SchedulableField f) { Owner.Doc.Guard(); var sf = new ScheduleField(Next++, f); Fields.Add(sf); return sf; }
        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int i) => Fields[i];
        public void AddFilter(ScheduleFilter f) { if (!Fields.Any(x => x.FieldId.Equals(f.FieldId))) throw new ArgumentException("The field is not in the schedule."); Owner.Doc.Guard(); FiltersV.Add(f); }
        public void AddSortGroupField(ScheduleSortGroupField s) { if (!Fields.Any(x => x.FieldId.Equals(s.FieldId))) throw new ArgumentException("The field is not in the schedule."); Owner.Doc.Guard(); Sorts.Add(s); }
    }
    /// <summary>A schedule's table is built from its fields over the elements of its category.</summary>
    public class ViewSchedule : View
    {
        internal long Of; internal ScheduleDefinition Def;
        public ViewSchedule() { VT = ViewType.Schedule; Cat = BuiltInCategory.OST_Schedules; }
        public ScheduleDefinition Definition => Def;
        /// <summary>
        /// Always false here; Revit returns true for the revision schedule inside a title block
        /// family.
        /// </summary>
        public bool IsTitleblockRevisionSchedule => false;
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId)
        {
            var cat = Category.GetCategory(doc, categoryId) ?? throw new ArgumentException("categoryId is not a category.");
            if (cat.CategoryType != CategoryType.Model) throw new ArgumentException("The category cannot be scheduled.");
            var s = new ViewSchedule { Of = categoryId.Value, NameV = Unique(doc, cat.Name + " Schedule") };
            s.Def = new ScheduleDefinition { Owner = s };
            return doc.Add(s);
        }
        internal List<Element> Rows() => Doc.Items.Where(e => e is not ElementType && (long)e.Cat == Of && e.Cat != BuiltInCategory.INVALID).ToList();
        internal string Cell(Element e, ScheduleField f)
        {
            var type = Doc.GetElement(e.GetTypeId()) as ElementType;
            switch (f.Name)
            {
                case "Count": return "1";
                case "Family and Type": return type == null ? "" : type.FamilyName + ": " + type.Name;
                case "Type": if (e.LookupParameter("Type") == null) return type?.Name ?? ""; break;
            }
            var p = Param(e, f);
            return p == null ? "" : p.AsValueString() ?? "";
        }
        Parameter Param(Element e, ScheduleField f) => e.LookupParameter(f.Name) ?? (Doc.GetElement(e.GetTypeId()) as ElementType)?.LookupParameter(f.Name);
        /// <summary>A number sorts by its value, other cells by their text.</summary>
        internal (double, string) SortKey(Element e, ScheduleField f)
            => Param(e, f) is { StorageType: StorageType.Double } p ? (p.AsDouble(), "") : (0, Cell(e, f));
        internal List<List<string>> Table()
        {
            var rows = Rows().Select(e => (e, cells: Def.Fields.Select(f => Cell(e, f)).ToList())).ToList();
            foreach (var f in Def.FiltersV) { var i = Def.Fields.FindIndex(x => x.FieldId.Equals(f.FieldId)); rows = rows.Where(r => f.Keeps(r.cells[i])).ToList(); }
            IOrderedEnumerable<(Element e, List<string> cells)> sorted = null;
            foreach (var s in Def.Sorts)
            {
                var f = Def.Fields.Find(x => x.FieldId.Equals(s.FieldId));
                // Every sort runs ascending, because the stub's sort field has no order to set;
                // Revit's ScheduleSortGroupField carries a SortOrder that can make it descending.
                sorted = sorted == null ? rows.OrderBy(r => SortKey(r.e, f)) : sorted.ThenBy(r => SortKey(r.e, f));
            }
            rows = sorted?.ToList() ?? rows;
            var visible = Def.Fields.Select((f, i) => (f, i)).Where(x => !x.f.IsHidden).Select(x => x.i).ToList();
            return rows.Select(r => visible.Select(i => r.cells[i]).ToList()).ToList();
        }
        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType s, int row, int col)
        {
            if (s != SectionType.Body) return s == SectionType.Header && row == 0 && col == 0 ? Name : "";
            var t = Table(); if (row < 0 || row >= t.Count || col < 0 || col >= (t.FirstOrDefault()?.Count ?? 0)) throw new ArgumentException("The cell is outside the table.");
            return t[row][col];
        }
        internal override bool Shows(Element e) => false;
    }
    public class TableData
    {
        readonly ViewSchedule _s; internal TableData(ViewSchedule s) { _s = s; }
        public TableSectionData GetSectionData(SectionType t) => new TableSectionData(t == SectionType.Body ? _s.Table() : new List<List<string>>(), _s.Def.Fields.Count(f => !f.IsHidden));
    }
    public class TableSectionData
    {
        readonly List<List<string>> _t; readonly int _c; internal TableSectionData(List<List<string>> t, int c) { _t = t; _c = c; }
        public int FirstRowNumber => 0;
        public int FirstColumnNumber => 0;
        public int NumberOfRows => _t.Count;
        public int NumberOfColumns => _c;
    }
}
