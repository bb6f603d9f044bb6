/*
 * Checks clipping of polyline curves to the square with sides at ±10 around the origin, and the
 * three ways of keeping breps against that square.
 */
using Rhino.Geometry;

namespace GsiElevationMesh.Tests;

public class GeometryClipperTests
{
    [Fact]
    public void PolylineEnteringAcrossACorner_IsClippedToOnePieceWithinTheSquare()
    {
        // The first segment crosses y = -10 at x ≈ -6.67. The second leaves through x = 10 at y =
        // 5·10/30 ≈ 1.67, giving one piece.
        var curve = new Polyline(new[] { new Point3d(-20, -30, 0), new Point3d(0, 0, 0), new Point3d(30, 5, 0) }).ToPolylineCurve();

        var piece = Assert.Single(GeometryClipper.ClipCurvesToBounds(new List<PolylineCurve> { curve }, 10));

        Assert.True(piece.TryGetPolyline(out var points));
        Assert.All(points, p => Assert.True(Math.Abs(p.X) <= 10 + 1e-9 && Math.Abs(p.Y) <= 10 + 1e-9, $"{p} lies outside the square"));
        Assert.Equal(-10, points[0].Y, 9);
        Assert.Equal(10, points[^1].X, 9);
    }

    [Fact]
    public void SegmentWithBothEndsOutside_KeepsThePartThatPassesThroughTheSquare_AndOneThatMissesItGivesNothing()
    {
        // At x = -10 and x = 10 the segment's parameter is 0.25 and 0.75, giving y ±2.5 and z 1
        // and 3, so Z is interpolated along with the plan position.
        var through = new Polyline(new[] { new Point3d(-20, -5, 0), new Point3d(20, 5, 4) }).ToPolylineCurve();
        // This segment lies on y = x + 25, which is above 10 wherever x ≥ -10, so it never enters
        // the square.
        var pastTheCorner = new Polyline(new[] { new Point3d(-20, 5, 0), new Point3d(5, 20, 0) }).ToPolylineCurve();

        var piece = Assert.Single(GeometryClipper.ClipCurvesToBounds(new List<PolylineCurve> { through, pastTheCorner }, 10));

        Assert.True(piece.TryGetPolyline(out var points));
        Assert.Equal(2, points.Count);
        Assert.Equal((-10, -2.5, 1), (points[0].X, points[0].Y, points[0].Z));
        Assert.Equal((10, 2.5, 3), (points[1].X, points[1].Y, points[1].Z));
    }

    [Fact]
    public void FilterBrepsInBounds_KeepsByCentroid_AnyPart_OrWhole()
    {
        // Against a half-size of 10: centreIn spans x 4–12 with its centroid at 8, centreOut spans
        // 8–14 with its centroid at 11, and outside lies wholly past the edge.
        Brep Box(double x0, double x1) => new Box(Plane.WorldXY, new Interval(x0, x1), new Interval(-2, 2), new Interval(0, 5)).ToBrep();
        var inside = Box(-5, 5);
        var centreIn = Box(4, 12);
        var centreOut = Box(8, 14);
        var outside = Box(20, 30);
        var breps = new List<Brep> { inside, centreIn, centreOut, outside };

        Assert.Equal(new[] { inside, centreIn }, GeometryClipper.FilterBrepsInBounds(breps, 10, BrepClipMode.CentroidInside));
        Assert.Equal(new[] { inside, centreIn, centreOut }, GeometryClipper.FilterBrepsInBounds(breps, 10, BrepClipMode.AnyPartInside));
        Assert.Equal(new[] { inside }, GeometryClipper.FilterBrepsInBounds(breps, 10, BrepClipMode.CompletelyInside));
    }
}
