using Rhino.Geometry;

namespace GsiElevationMesh.Tests;

public class GeometryClipperTests
{
    [Fact]
    public void PolylineEnteringAcrossACorner_IsClippedToOnePieceWithinTheSquare()
    {
        var curve = new Polyline(new[] { new Point3d(-20, -30, 0), new Point3d(0, 0, 0), new Point3d(30, 5, 0) }).ToPolylineCurve();

        var piece = Assert.Single(GeometryClipper.ClipCurvesToBounds(new List<PolylineCurve> { curve }, 10));

        Assert.True(piece.TryGetPolyline(out var points));
        Assert.All(points, p => Assert.True(Math.Abs(p.X) <= 10 + 1e-9 && Math.Abs(p.Y) <= 10 + 1e-9, $"{p} lies outside the square"));
        Assert.Equal(-10, points[0].Y, 9);
        Assert.Equal(10, points[^1].X, 9);
    }
}
