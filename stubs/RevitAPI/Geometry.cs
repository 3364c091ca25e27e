// Stand-in for the Revit API (an in-memory host written from the add-in's calls), not the API.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; } public double Y { get; } public double Z { get; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        /// <summary>
        /// DistanceTo and IsAlmostEqualTo are internal here, so add-in code cannot call them, while
        /// Revit's XYZ exposes both publicly.
        /// </summary>
        internal double DistanceTo(XYZ o) => (this - o).GetLength();
        internal bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }
    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        internal double U, V;
    }

    public class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };
        /// <summary>
        /// The axis argument is ignored and the turn is always about Z through p, unlike Revit,
        /// which rotates about the given axis; Revit's method is also public, while this one is
        /// internal.
        /// </summary>
        internal static Transform CreateRotationAtPoint(XYZ axis, double a, XYZ p)
        {
            double c = Math.Cos(a), s = Math.Sin(a);
            var r = new Transform { BasisX = new XYZ(c, s, 0), BasisY = new XYZ(-s, c, 0) };
            r.Origin = p - r.OfVector(p);
            return r;
        }
        internal XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public abstract class GeometryObject { }
    public abstract class Curve : GeometryObject
    {
        internal XYZ A, B;
        public XYZ GetEndPoint(int i) => i == 0 ? A : B;
        public double Length => A.DistanceTo(B);
        public XYZ Evaluate(double t, bool normalized) => A + (B - A) * (normalized ? t : t / Math.Max(Length, 1e-12));
        public Curve CreateTransformed(Transform t) => Line.CreateBound(t.OfPoint(A), t.OfPoint(B));
    }
    public class Line : Curve
    {
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1e-6) throw new ArgumentException("The points are too close to make a line.");
            return new Line { A = a, B = b };
        }
        public XYZ Direction => (B - A).Normalize();
        public XYZ Origin => A;
    }
    public class CurveLoop : IEnumerable<Curve>
    {
        internal readonly List<Curve> Items = new();
        public void Append(Curve c) => Items.Add(c);
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l.Items.AddRange(curves); return l; }
        public IEnumerator<Curve> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class CurveArray : IEnumerable
    {
        internal readonly List<Curve> Items = new();
        public void Append(Curve c) => Items.Add(c);
       
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class ModelCurveArray : IEnumerable { internal readonly List<Element> Items = new(); public IEnumerator GetEnumerator() => Items.GetEnumerator(); }
    public class Plane
    {
        internal XYZ Normal, Origin;
        public static Plane CreateByNormalAndOrigin(XYZ n, XYZ o) => new Plane { Normal = n.Normalize(), Origin = o };
    }

    /// <summary>The axis-aligned box of an element's extent.</summary>
    public class Solid : GeometryObject
    {
        internal XYZ Min, Max;
        internal static Solid Box(XYZ a, XYZ b) => new Solid { Min = a, Max = b };
        public double Volume => (Max.X - Min.X) * (Max.Y - Min.Y) * (Max.Z - Min.Z);
    }
    public static class SolidUtils
    {
        /// <summary>
        /// Returns the axis-aligned box around the eight transformed corners, not the turned solid
        /// as Revit does, so a rotation enlarges the box and its Volume.
        /// </summary>
        public static Solid CreateTransformed(Solid s, Transform t)
        {
            var c = new[] { s.Min, s.Max }.SelectMany(a => new[] { s.Min, s.Max }.SelectMany(b => new[] { s.Min, s.Max }.Select(z => t.OfPoint(new XYZ(a.X, b.Y, z.Z))))).ToList();
            return Solid.Box(new XYZ(c.Min(p => p.X), c.Min(p => p.Y), c.Min(p => p.Z)), new XYZ(c.Max(p => p.X), c.Max(p => p.Y), c.Max(p => p.Z)));
        }
    }
    public enum BooleanOperationsType { Intersect }
    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Intersects the two boxes and gives a zero-size box at the origin when they do not
        /// overlap, whereas Revit computes the true boolean of arbitrary solids.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType op)
        {
            var min = new XYZ(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
            var max = new XYZ(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            return min.X < max.X && min.Y < max.Y && min.Z < max.Z ? Solid.Box(min, max) : Solid.Box(XYZ.Zero, XYZ.Zero);
        }
    }
    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class GeometryInstance : GeometryObject
    {
        internal GeometryElement Geo; internal Transform T = Transform.Identity;
        public Transform Transform => T;
        /// <summary>
        /// Only solids are carried into the instance geometry, unlike Revit, which also returns
        /// curves and other geometry objects.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => new GeometryElement(Geo.OfType<Solid>().Select(s => SolidUtils.CreateTransformed(s, T)));
    }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    public class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public class Reference
    {
        public Reference(Element e) { ElementId = e.Id; }
        public ElementId ElementId { get; }
    }
    public class ReferenceArray : IEnumerable
    {
        internal readonly List<Reference> Items = new();
        public void Append(Reference r) => Items.Add(r);
       
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public abstract class Location
    {
        internal abstract void Moved(Transform t);
    }
    public class LocationPoint : Location
    {
        public XYZ Point { get; set; }
        internal double Rotation;
        internal override void Moved(Transform t) { Point = t.OfPoint(Point); Rotation += Math.Atan2(t.BasisX.Y, t.BasisX.X); }
    }
    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
        internal override void Moved(Transform t) { Curve = Curve.CreateTransformed(t); }
    }
}
