/*
 * Checks zoom-15 tile lookup for a single point and for a small bounds, and the conversion of
 * metre offsets to latitude and longitude and back around a fixed origin.
 */
namespace GsiElevationMesh.Tests;

public class TileCalculatorTests
{
    [Fact]
    public void TileOfAKnownPlaceAtZoom15()
    {
        Assert.Equal(new TileCoord(29105, 12903, 15), TileCalculator.LatLonToTile(35.6812, 139.7671, 15));
    }

    [Fact]
    public void TilesThatCoverABounds()
    {
        // The bounds straddles a tile edge on both axes, so four tiles come back. The array
        // comparison is ordered, X first and then Y.
        var tiles = TileCalculator.GetRequiredTiles(new Bounds(35.680, 35.686, 139.765, 139.770), 15);

        Assert.Equal(new[] { new TileCoord(29105, 12902, 15), new TileCoord(29105, 12903, 15), new TileCoord(29106, 12902, 15), new TileCoord(29106, 12903, 15) }, tiles);
    }

    [Fact]
    public void MetresToLatitudeAndLongitudeAndBack()
    {
        var (lat, lon) = CoordinateConverter.MetersToLatLon(1000, -500, 35.0, 139.0);
        Assert.Equal(35.0 - 500 / 111320.0, lat, 9);
        Assert.Equal(139.0 + 1000 / (111320.0 * Math.Cos(35.0 * Math.PI / 180)), lon, 9);

        var (x, y) = CoordinateConverter.LatLonToMeters(lat, lon, 35.0, 139.0);
        Assert.Equal(1000, x, 6);
        Assert.Equal(-500, y, 6);
    }
}
