/*
 * Checks that the generators turn latitude and longitude features into curves and breps in metres
 * east and north of the centre. Buildings, footprints and roads take their ground heights from the
 * shared interpolator over the evenly sloping ground tiles. Contours take their own altitude and
 * need no interpolator.
 */
using Rhino.Geometry;

namespace GsiElevationMesh.Tests;

public class GeneratorTests
{
    /// <summary>
    /// The 3 × 3 cached tiles around the centre cover every place used here, which lie within about
    /// 100 m of it.
    /// </summary>
    private static readonly ElevationInterpolator Interpolator = Ground.Interpolator();

    /// <summary>Places given in metres east and north of the centre.</summary>
    private static List<(double, double)> Places(params (double X, double Y)[] metres) =>
        metres.Select(m => CoordinateConverter.MetersToLatLon(m.X, m.Y, Ground.CenterLat, Ground.CenterLon)).ToList();

    [Fact]
    public void Building_StandsOnTheRingsHighestGround_OneHeightUp_EvenWhenWoundClockwise_AndItsFootprintIsClosedAtTheBase()
    {
        // North, then east, then south: clockwise seen from above.
        var clockwise = Places((0, 0), (0, 30), (30, 30), (30, 0));
        var building = new BuildingFeature { Rings = { clockwise } };
        // Ground rises east and south, so on this ring the (30, 0) corner is the highest.
        double ground = clockwise.Max(p => Interpolator.GetElevation(p.Item1, p.Item2));
        var generator = new BuildingGenerator(Interpolator, Ground.CenterLat, Ground.CenterLon) { DefaultHeight = 12 };

        var box = Assert.Single(generator.GenerateBuildings(new[] { building })).GetBoundingBox(true);
        Assert.Equal(ground, box.Min.Z, 9);
        Assert.Equal(ground + 12, box.Max.Z, 9);

        var footprint = Assert.Single(generator.GenerateFootprints(new[] { building }));
        Assert.True(footprint.IsClosed);
        Assert.True(footprint.TryGetPolyline(out var points));
        Assert.All(points, p => Assert.Equal(ground, p.Z, 9));
    }

    [Fact]
    public void Building_AndItsFootprint_WhoseGroundIsNaNEverywhere_SitAtZero()
    {
        var cache = new TileCache();
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            {
                var tile = new ElevationTile(new TileCoord(Ground.Center.X + dx, Ground.Center.Y + dy, 15));
                for (int py = 0; py < 256; py++)
                    for (int px = 0; px < 256; px++)
                        tile.Elevations[py, px] = double.NaN;
                cache.Set(tile.Coord, tile);
            }
        var building = new BuildingFeature { Rings = { Places((0, 0), (30, 0), (30, 30), (0, 30)) } };
        var generator = new BuildingGenerator(new ElevationInterpolator(cache, 15), Ground.CenterLat, Ground.CenterLon) { DefaultHeight = 12 };

        var box = Assert.Single(generator.GenerateBuildings(new[] { building })).GetBoundingBox(true);
        // With NaN ground at every vertex, the base goes to 0 and the top to DefaultHeight.
        Assert.Equal((0, 12), (box.Min.Z, box.Max.Z));
        Assert.True(Assert.Single(generator.GenerateFootprints(new[] { building })).TryGetPolyline(out var points));
        Assert.All(points, p => Assert.Equal(0, p.Z));
    }

    [Fact]
    public void Roads_LiftedATenthOfAMetreAboveTheGround_CentrelinesAndEdgesSplitApart()
    {
        var centreline = new RoadFeature { Coordinates = Places((-40, 0), (0, 5), (40, 10)) };
        var edge = new RoadFeature { Coordinates = Places((-40, 8), (40, 18)), IsEdge = true };
        var generator = new RoadGenerator(Interpolator, Ground.CenterLat, Ground.CenterLon);

        Assert.True(Assert.Single(generator.GenerateCenterlines(new[] { centreline, edge })).TryGetPolyline(out var points));
        Assert.Equal(3, points.Count);
        for (int i = 0; i < points.Count; i++)
            Assert.Equal(Interpolator.GetElevation(centreline.Coordinates[i].lat, centreline.Coordinates[i].lon) + 0.1, points[i].Z, 9);
        Assert.True(Assert.Single(generator.GenerateEdges(new[] { centreline, edge })).TryGetPolyline(out var edgePoints));
        Assert.Equal(2, edgePoints.Count);
    }

    [Fact]
    public void ContourFilterByInterval_KeepsAltitudesWithinItsToleranceOfAMultiple()
    {
        var contours = new[] { 20.05, 25, 30, 19.8 }.Select(a => new ContourFeature { Altitude = a });

        // 20.05 is kept and 19.8 is dropped, so the tolerance is at least 0.05 and less than 0.2.
        // 25, halfway between multiples, is dropped.
        Assert.Equal(new[] { 20.05, 30 }, ContourGenerator.FilterByInterval(contours, 10).Select(c => c.Altitude));
    }

    [Fact]
    public void ContourPolylines_LieAtTheirAltitude()
    {
        var contour = new ContourFeature { Altitude = 40, Coordinates = Places((0, 0), (100, 50)) };

        var curve = Assert.Single(new ContourGenerator(Ground.CenterLat, Ground.CenterLon).GenerateContours(new[] { contour }));
        Assert.True(curve.TryGetPolyline(out var points));
        // The point (100, 50) m round-trips through latitude and longitude to within 1e-6.
        Assert.Equal(100, points[1].X, 6);
        Assert.Equal(50, points[1].Y, 6);
        Assert.All(points, p => Assert.Equal(40, p.Z));
    }
}
