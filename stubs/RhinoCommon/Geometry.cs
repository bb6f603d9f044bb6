// Plain stand-in for Rhino's SDK (RhinoCommon): points, boxes, planes, curves and solids, with only
// the members that the plug-in calls. Scale is about the origin; duplicates are deep copies.
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double DistanceTo(Point3d other) =>
        Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

public struct Interval
{
    public Interval(double t0, double t1)
    {
        T0 = t0;
        T1 = t1;
    }

    public double T0 { get; set; }
    public double T1 { get; set; }
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max)
    {
        Min = min;
        Max = max;
    }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    internal static BoundingBox Of(IEnumerable<Point3d> points)
    {
        var list = points.ToList();
        return new BoundingBox(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                               new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
    }

    public static BoundingBox Union(BoundingBox a, BoundingBox b) => Of(new[] { a.Min, a.Max, b.Min, b.Max });
}

public struct Plane
{
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }

    public static Plane WorldXY => new Plane
    {
        XAxis = new Vector3d(1, 0, 0),
        YAxis = new Vector3d(0, 1, 0),
        ZAxis = new Vector3d(0, 0, 1)
    };

    internal Point3d PointAt(double x, double y, double z) => new Point3d(
        Origin.X + x * XAxis.X + y * YAxis.X + z * ZAxis.X,
        Origin.Y + x * XAxis.Y + y * YAxis.Y + z * ZAxis.Y,
        Origin.Z + x * XAxis.Z + y * YAxis.Z + z * ZAxis.Z);
}

public struct Box
{
    private readonly Plane _plane;
    private readonly Interval _x, _y, _z;

    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
    {
        _plane = basePlane;
        _x = xSize;
        _y = ySize;
        _z = zSize;
    }

    public Brep ToBrep()
    {
        var corners = new List<Point3d>();
        foreach (var z in new[] { _z.T0, _z.T1 })
            foreach (var (x, y) in new[] { (_x.T0, _y.T0), (_x.T1, _y.T0), (_x.T1, _y.T1), (_x.T0, _y.T1) })
                corners.Add(_plane.PointAt(x, y, z));
        return new Brep(corners);
    }
}

public enum CurveOrientation
{
    Undefined = 0,
    Clockwise = -1,
    CounterClockwise = 1
}

public abstract class GeometryBase
{
    private protected readonly List<Point3d> Points;

    private protected GeometryBase(IEnumerable<Point3d> points) => Points = points.ToList();

    public bool Scale(double scaleFactor)
    {
        for (int i = 0; i < Points.Count; i++)
        {
            var p = Points[i];
            Points[i] = new Point3d(p.X * scaleFactor, p.Y * scaleFactor, p.Z * scaleFactor);
        }
        return true;
    }

    /// <summary>
    /// The accurate flag is ignored. With no points, as on a new Mesh, Min throws
    /// InvalidOperationException here, where Rhino returns an invalid, empty box.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);

    /// <summary>
    /// Newell's sum over a closed ring: twice the signed area projected onto each axis plane, so it
    /// points up for a ring wound counter-clockwise seen from above.
    /// </summary>
    internal static Vector3d AreaNormal(IReadOnlyList<Point3d> ring)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z);
            y += (a.Z - b.Z) * (a.X + b.X);
            z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new Vector3d(x, y, z);
    }
}

/// <summary>Every curve of the stand-in is a polyline.</summary>
public abstract class Curve : GeometryBase
{
    private protected Curve(IEnumerable<Point3d> points) : base(points)
    {
    }

    public bool IsClosed => Points.Count > 2 && Points[0].DistanceTo(Points[^1]) == 0;

    public Curve DuplicateCurve() => new PolylineCurve(Points);

    public bool TryGetPolyline(out Polyline polyline)
    {
        polyline = new Polyline(Points);
        return true;
    }

    /// <summary>
    /// All four arguments are ignored and the points are copied as they stand; Rhino uses them to
    /// approximate the curve by a polyline.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new PolylineCurve(Points);

    public bool Reverse()
    {
        Points.Reverse();
        return true;
    }

    public CurveOrientation ClosedCurveOrientation(Plane plane)
    {
        if (!IsClosed) return CurveOrientation.Undefined;
        var n = AreaNormal(Points);
        double side = n.X * plane.ZAxis.X + n.Y * plane.ZAxis.Y + n.Z * plane.ZAxis.Z;
        return side > 0 ? CurveOrientation.CounterClockwise : side < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }

    internal IReadOnlyList<Point3d> PointList => Points;
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points)
    {
    }
}

public class Polyline : List<Point3d>
{
    public Polyline()
    {
    }

    public Polyline(IEnumerable<Point3d> points) : base(points)
    {
    }

    public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
}

/// <summary>
/// A solid kept as its outline corners; enough for its bounding box, scale and duplicate.
/// </summary>
public class Brep : GeometryBase
{
    internal Brep(IEnumerable<Point3d> corners) : base(corners)
    {
    }

    /// <summary>
    /// Only checks that the Brep has corners; Rhino checks its faces and topology.
    /// </summary>
    public bool IsValid => Points.Count > 0;

    public Brep DuplicateBrep() => new Brep(Points);

    /// <summary>Not computed by the stand-in.</summary>
    public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) =>
        throw new NotSupportedException("Boolean intersection is not computed by the RhinoCommon stand-in.");
}

public class Extrusion
{
    private readonly List<Point3d> _bottom, _top;

    private Extrusion(List<Point3d> bottom, List<Point3d> top)
    {
        _bottom = bottom;
        _top = top;
    }

    /// <summary>
    /// The top is the closed planar curve moved by height along the normal that its winding gives:
    /// up for a curve wound counter-clockwise seen from above.
    /// </summary>
    public static Extrusion? Create(Curve planarCurve, double height, bool cap)
    {
        // An open curve gives null here, while Rhino extrudes an open planar curve into an
        // uncapped surface when cap is false. The cap argument is ignored in this stub, whose Brep
        // holds corners and no faces.
        if (!planarCurve.IsClosed) return null;
        var n = GeometryBase.AreaNormal(planarCurve.PointList);
        double length = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        if (length == 0) return null;
        double f = height / length;
        var bottom = planarCurve.PointList.ToList();
        return new Extrusion(bottom, bottom.Select(p => new Point3d(p.X + n.X * f, p.Y + n.Y * f, p.Z + n.Z * f)).ToList());
    }

    public Brep ToBrep() => new Brep(_bottom.Concat(_top));
}
