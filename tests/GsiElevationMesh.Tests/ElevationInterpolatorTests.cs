namespace GsiElevationMesh.Tests;

/// <summary>
/// Cached zoom-15 tiles around the command's default centre whose heights rise evenly east and
/// south, so that bilinear interpolation between any pixels gives the plane's own height.
/// </summary>
internal static class Ground
{
    public const double CenterLat = 35.6812, CenterLon = 139.7671;
    public static readonly TileCoord Center = TileCalculator.LatLonToTile(CenterLat, CenterLon, 15);

    /// <summary>The height at a global pixel position (tile index × 256 + pixel).</summary>
    public static double Height(double gx, double gy) => 0.05 * (gx - Center.X * 256) + 0.02 * (gy - Center.Y * 256);

    public static TileCache Cache(params (int Dx, int Dy)[] tiles)
    {
        var cache = new TileCache();
        foreach (var (dx, dy) in tiles)
        {
            var tile = new ElevationTile(new TileCoord(Center.X + dx, Center.Y + dy, 15));
            for (int py = 0; py < 256; py++)
                for (int px = 0; px < 256; px++)
                    tile.Elevations[py, px] = Height(tile.Coord.X * 256 + px, tile.Coord.Y * 256 + py);
            cache.Set(tile.Coord, tile);
        }
        return cache;
    }

    public static ElevationInterpolator Interpolator() =>
        new(Cache((-1, -1), (0, -1), (1, -1), (-1, 0), (0, 0), (1, 0), (-1, 1), (0, 1), (1, 1)), 15);

    /// <summary>The latitude and longitude of a global pixel position.</summary>
    public static (double Lat, double Lon) Place(double gx, double gy)
    {
        double n = 256 * (1 << 15);
        return (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * gy / n))) * 180 / Math.PI, gx / n * 360 - 180);
    }
}

public class ElevationInterpolatorTests
{
    [Fact]
    public void BilinearBetweenPixels_ReadingTheNeighbourTilesAcrossTheRightAndBottomEdges_MissingTileGivesZero()
    {
        var interpolator = new ElevationInterpolator(Ground.Cache((0, 0), (1, 0), (0, 1), (1, 1)), 15);
        double x0 = Ground.Center.X * 256, y0 = Ground.Center.Y * 256;

        foreach (var (gx, gy) in new[] { (x0 + 10.25, y0 + 20.75), (x0 + 255.5, y0 + 255.25) })
        {
            var (lat, lon) = Ground.Place(gx, gy);
            Assert.Equal(Ground.Height(gx, gy), interpolator.GetElevation(lat, lon), 6);
        }

        var (farLat, farLon) = Ground.Place(x0 - 100, y0 + 10);
        Assert.Equal(0, interpolator.GetElevation(farLat, farLon));
    }
}
