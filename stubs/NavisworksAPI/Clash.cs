// Stand-in for the Navisworks clash API, not the API: clash tests of a document and a plain box
// clash engine (hard: boxes overlap; clearance: gap under the tolerance; duplicate: equal boxes).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashTestType { Hard, Clearance, Duplicate }
    public enum ClashTestStatus { New, Ok }
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public static class DocumentExtensions
    {
        public static DocumentClash GetClash(this Document doc) => doc.ClashData;
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }

    public class ClashTestsData
    {
        public ClashTestFolder TestsRoot { get; } = new ClashTestFolder();
    }

    public class DocumentClashTests
    {
        public ClashTestsData Value { get; } = new ClashTestsData();

        public void TestsAddCopy(GroupItem parent, SavedItem item) { var c = item.Copy(); c.SetReadOnly(true); parent.Children.Add(c); }
        public void TestsRemoveAt(GroupItem parent, int index) => parent.Children.RemoveAt(index);
        public SavedItemReference CreateReference(SavedItem item) => new SavedItemReference(item);
        public SavedItem ResolveReference(SavedItemReference reference) => reference.Item;

        /// <summary>Gives the document's test the name, type, tolerance and selections of the edited copy.</summary>
        public void TestsEditTestFromCopy(ClashTest test, ClashTest copy)
        {
            test.DisplayName = copy.DisplayName;
            test.TestType = copy.TestType;
            test.Tolerance = copy.Tolerance;
            test.SelectionA = copy.SelectionA.Copy();
            test.SelectionB = copy.SelectionB.Copy();
            test.SetReadOnly(true);
        }

        public void TestsEditResultStatus(IClashResult result, ClashResultStatus status)
        {
            if (result is ClashResult r) r.StatusV = status;
            else if (result is ClashResultGroup g) g.StatusV = status;
        }

        public void TestsRunAllTests()
        {
            foreach (var t in AllTests(Value.TestsRoot).ToList()) TestsRunTest(t);
        }

        private static IEnumerable<ClashTest> AllTests(GroupItem g) =>
            g.Children.OfType<ClashTest>().Concat(g.Children.OfType<GroupItem>().Where(c => !(c is ClashTest)).SelectMany(AllTests));

        /// <summary>Replaces the test's results with one per pair of geometry items (A, B) that clash.</summary>
        public void TestsRunTest(ClashTest test)
        {
            // Clearing the children drops every earlier result with its status, so each rerun
            // gives new results with fresh Guids and the New status. Navisworks instead keeps
            // results that still clash, marking them Active, and marks the ones gone as Resolved.
            test.Children.Clear();
            var pairs = new HashSet<Tuple<ModelItem, ModelItem>>();
            foreach (var a in Geometry(test.SelectionA.Selection))
                foreach (var b in Geometry(test.SelectionB.Selection))
                {
                    if (a == b || pairs.Contains(Tuple.Create(b, a)) || !pairs.Add(Tuple.Create(a, b))) continue;
                    var distance = Distance(test, a.Box, b.Box);
                    if (distance == null) continue;
                    test.Children.Add(new ClashResult
                    {
                        ReadOnly = true,
                        DisplayName = "Clash" + (test.Children.Count + 1),
                        Guid = Guid.NewGuid(),
                        Item1 = a,
                        Item2 = b,
                        Distance = distance.Value,
                        Center = new Point3D(Mid(a.Box, b.Box, 0), Mid(a.Box, b.Box, 1), Mid(a.Box, b.Box, 2))
                    });
                }
            test.Status = ClashTestStatus.Ok;
        }

        private static IEnumerable<ModelItem> Geometry(IEnumerable<ModelItem> items) =>
            items.SelectMany(i => i.DescendantsAndSelf).Where(i => i.Box != null).Distinct();

        private static double Mid(double[] a, double[] b, int k) => (Math.Max(a[k], b[k]) + Math.Min(a[k + 3], b[k + 3])) / 2;

        /// <summary>Negative penetration depth for an overlap, the gap otherwise; null when no clash.</summary>
        internal static double? Distance(ClashTest test, double[] a, double[] b)
        {
            double depth = double.MaxValue, gap2 = 0, diff = 0;
            for (int k = 0; k < 3; k++)
            {
                depth = Math.Min(depth, Math.Min(a[k + 3], b[k + 3]) - Math.Max(a[k], b[k]));
                double g = Math.Max(0, Math.Max(b[k] - a[k + 3], a[k] - b[k + 3]));
                gap2 += g * g;
                diff = Math.Max(diff, Math.Max(Math.Abs(a[k] - b[k]), Math.Abs(a[k + 3] - b[k + 3])));
            }
            switch (test.TestType)
            {
                case ClashTestType.Hard: return depth > test.Tolerance ? -depth : (double?)null;
                case ClashTestType.Clearance: return Math.Sqrt(gap2) < test.Tolerance ? (depth > 0 ? -depth : Math.Sqrt(gap2)) : (double?)null;
                default: return diff <= test.Tolerance ? 0 : (double?)null;
            }
        }
    }

    public class ClashTestFolder : GroupItem { }

    public class ClashSelection
    {
        public ModelItemCollection Selection { get; private set; } = new ModelItemCollection();
        internal ClashSelection Copy() => new ClashSelection { Selection = new ModelItemCollection(Selection) };
    }

    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        public double Tolerance { get; set; }
        public ClashTestStatus Status { get; internal set; }
        public ClashSelection SelectionA { get; internal set; } = new ClashSelection();
        public ClashSelection SelectionB { get; internal set; } = new ClashSelection();

        internal override void SetReadOnly(bool on)
        {
            base.SetReadOnly(on);
            SelectionA.Selection.ReadOnly = SelectionB.Selection.ReadOnly = on;
        }

        internal override SavedItem Copy()
        {
            var t = (ClashTest)base.Copy();
            t.SelectionA = SelectionA.Copy();
            t.SelectionB = SelectionB.Copy();
            return t;
        }
    }

    /// <summary>A clash result or a group of them: what carries a status.</summary>
    public interface IClashResult
    {
        ClashResultStatus Status { get; }
    }

    public class ClashResultGroup : GroupItem, IClashResult
    {
        internal ClashResultStatus StatusV;
        public ClashResultStatus Status { get => StatusV; set { Check(ReadOnly); StatusV = value; } }
    }

    public class ClashResult : SavedItem, IClashResult
    {
        internal ClashResultStatus StatusV;
        public Guid Guid { get; internal set; }
        public ClashResultStatus Status { get => StatusV; set { Check(ReadOnly); StatusV = value; } }
        public string Priority { get; set; }
        public double Distance { get; internal set; }
        public Point3D Center { get; internal set; }
        public ModelItem Item1 { get; internal set; }
        public ModelItem Item2 { get; internal set; }
    }
}
