/*
 * Checks MeshGenerator's checks on its parameters, its grid-to-mesh step and
 * MeshContourGenerator's contours. The contour tests run on ramp meshes made of GridPoints in
 * local metres.
 */
using Rhino.Geometry;

namespace GsiElevationMesh.Tests;

public class MeshGeneratorTests
{
    /// <summary>
    /// Each row has one bad value: latitude 91, longitude 181, range 0 or 10001, interval 0 or 0.5,
    /// an interval of 200 over a range of 100, or 5 m over 10000 m.
    /// </summary>
    [Theory]
    [InlineData(91, 139, 1000, 10)]
    [InlineData(35, 181, 1000, 10)]
    [InlineData(35, 139, 0, 10)]
    [InlineData(35, 139, 10001, 10)]
    [InlineData(35, 139, 1000, 0)]
    [InlineData(35, 139, 1000, 0.5)]
    [InlineData(35, 139, 100, 200)]
    [InlineData(35, 139, 10000, 5)]
    public void ValidateParameters_RefusesEachError(double lat, double lon, double range, double interval)
    {
        var (isValid, message) = MeshGenerator.ValidateParameters(lat, lon, range, interval);
        Assert.False(isValid);
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public void ValidateParameters_WarnsOutsideJapan_AndPassesInside()
    {
        var (outsideValid, warning) = MeshGenerator.ValidateParameters(48.8, 2.3, 1000, 10);
        Assert.True(outsideValid);
        Assert.False(string.IsNullOrEmpty(warning));

        // Inside Japan the check passes with no message at all.
        Assert.Equal((true, null), MeshGenerator.ValidateParameters(35.6812, 139.7671, 1000, 10));
    }

    [Fact]
    public void CreateMesh_RefusesAPointCountThatDoesNotFitTheGrid_AndItsFacesFaceUp()
    {
        var (coords, cols, rows) = MeshGenerator.GenerateGridPoints(35.6812, 139.7671, 100, 10);
        // The height 0.01·x tilts the grid, so the normals are tested on a surface that is not
        // flat.
        var points = coords.Select(c => new GridPoint(c.x, c.y, 0.01 * c.x)).ToList();

        // One row too many no longer matches the point count, so CreateMesh throws.
        Assert.Throws<ArgumentException>(() => MeshGenerator.CreateMesh(points, cols, rows + 1));

        var mesh = MeshGenerator.CreateMesh(points, cols, rows);
        Assert.Equal((cols - 1) * (rows - 1), mesh.Faces.Count);
        Assert.All(mesh.Normals, n => Assert.True(n.Z > 0));
    }
}

public class MeshContourGeneratorTests
{
    /// <summary>A 101 × 11 grid over x from 0 to 100 m whose height rises evenly from west to east.</summary>
    private static Mesh Slope(double west, double east)
    {
        var points = new List<GridPoint>();
        for (int row = 0; row < 11; row++)
            for (int col = 0; col <= 100; col++)
                points.Add(new GridPoint(col, row, west + (east - west) * col / 100));
        // 101 columns × 11 rows gives 1111 points at 1 m spacing, with x as the column and y as
        // the row.
        return MeshGenerator.CreateMesh(points, 101, 11);
    }

    [Fact]
    public void MeshFlatterThanOneInterval_GivesTheContourOfAMultipleWithinIt_AndNoneWithoutOne()
    {
        // Between heights 3 and 7, only 5 is a multiple of 5, giving one contour at z 5. Between 6
        // and 9 there is no multiple, so no contour.
        var contour = Assert.Single(MeshContourGenerator.GenerateContours(Slope(3, 7), 5));
        Assert.Equal(5, contour.GetBoundingBox(true).Min.Z, 9);
        Assert.Empty(MeshContourGenerator.GenerateContours(Slope(6, 9), 5));
    }

    [Fact]
    public void ContoursLieAtMultiplesOfTheInterval()
    {
        // Heights from 1 to 11 with interval 3 give the levels 3, 6 and 9.
        var contours = MeshContourGenerator.ConvertToPolylines(MeshContourGenerator.GenerateContours(Slope(1, 11), 3));

        Assert.Equal(3, contours.Count);
        foreach (var contour in contours)
        {
            Assert.True(contour.TryGetPolyline(out var points));
            Assert.All(points, p => Assert.Equal(0, Math.IEEERemainder(p.Z, 3), 9));
        }
        // Minimum Z is rounded to nine decimals so that floating-point noise does not break the
        // exact comparison.
        Assert.Equal(new[] { 3.0, 6.0, 9.0 }, contours.Select(c => Math.Round(c.GetBoundingBox(true).Min.Z, 9)).OrderBy(z => z));
    }
}
