/*
 * Builds vector tiles in memory for one zoom-16 tile and checks what VectorTileParser reads back
 * from them: roads and their edges, buildings, contours, layer names in any case, short rings, and
 * bytes that are not a tile. Most tiles are written from NetTopologySuite features through
 * WriteTile, with places given as fractions of the tile by At. RawBuildings instead encodes
 * polygon commands by hand so that each ring is exactly as written.
 */
using System.Text;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.VectorTiles;
using NetTopologySuite.IO.VectorTiles.Mapbox;

namespace GsiElevationMesh.Tests;

public class VectorTileParserTests
{
    // One vector tile at zoom 16 next to the command's default centre; a tile unit is about 1.3e-6°.
    private static readonly TileCoord Coord = TileCalculator.LatLonToTile(35.6812, 139.7671, 16);
    /// <summary>
    /// This tolerance on positions is a little over one tile unit. One unit of longitude is 360° /
    /// 2^16 / 4096 ≈ 1.34e-6°, and a unit of latitude is smaller at this latitude.
    /// </summary>
    private const double TileUnit = 2e-6;

    private static readonly GeometryFactory Factory = new();

    /// <summary>A place in the tile, as fractions of its width and height from its top-left corner.</summary>
    private static Coordinate At(double fx, double fy)
    {
        // TileToLatLon of (x, y) gives the tile's top-left corner and of (x + 1, y + 1) its
        // bottom-right. So fy = 0 is the north edge, and latitude falls as fy grows.
        var (maxLat, minLon) = TileCalculator.TileToLatLon(Coord.X, Coord.Y, Coord.Zoom);
        var (minLat, maxLon) = TileCalculator.TileToLatLon(Coord.X + 1, Coord.Y + 1, Coord.Zoom);
        return new Coordinate(minLon + (maxLon - minLon) * fx, maxLat + (minLat - maxLat) * fy);
    }

    private static IFeature Feature(Geometry geometry, params (string Key, object Value)[] attributes)
    {
        var table = new AttributesTable();
        foreach (var (key, value) in attributes) table.Add(key, value);
        return new Feature(geometry, table);
    }

    /// <summary>Writes the features as one tile with NetTopologySuite's Mapbox writer, each layer named by its key.</summary>
    internal static byte[] WriteTile(params (string Layer, IFeature Feature)[] features)
    {
        var tree = new VectorTileTree();
        foreach (var (layer, feature) in features) tree.Add(feature, Coord.Zoom, layer);
        using var stream = new MemoryStream();
        var tileId = new NetTopologySuite.IO.VectorTiles.Tiles.Tile(Coord.X, Coord.Y, Coord.Zoom).Id;
        tree[tileId].Write(stream, 4096);
        return stream.ToArray();
    }

    private static void AssertAt(Coordinate expected, (double Lat, double Lon) actual)
    {
        Assert.InRange(actual.Lat, expected.Y - TileUnit, expected.Y + TileUnit);
        Assert.InRange(actual.Lon, expected.X - TileUnit, expected.X + TileUnit);
    }

    [Fact]
    public void RoadsAndBuildingsComeBackAtTheirPositions_EdgesOnlyWhenAskedFor()
    {
        var road = new[] { At(0.1, 0.2), At(0.5, 0.25), At(0.9, 0.3) };
        var edge = new[] { At(0.1, 0.6), At(0.9, 0.6) };
        var building = new[] { At(0.4, 0.4), At(0.5, 0.4), At(0.5, 0.5), At(0.4, 0.5), At(0.4, 0.4) };
        var tiles = new Dictionary<TileCoord, byte[]>
        {
            [Coord] = WriteTile(
                ("RdCL", Feature(Factory.CreateLineString(road), ("ftCode", 2701L), ("name", "Main"))),
                ("RdEdg", Feature(Factory.CreateLineString(edge))),
                ("BldA", Feature(Factory.CreatePolygon(building), ("ftCode", 3101L))))
        };

        // With includeEdges set, the RdEdg line comes back flagged IsEdge. The long ftCode 2701 is
        // expected back as the string "2701".
        var roads = VectorTileParser.ExtractRoadsFromTiles(tiles, includeEdges: true);
        var centreline = Assert.Single(roads, r => !r.IsEdge);
        Assert.Equal("2701", centreline.RoadType);
        Assert.Equal("Main", centreline.Name);
        Assert.Equal(road.Length, centreline.Coordinates.Count);
        for (int i = 0; i < road.Length; i++) AssertAt(road[i], centreline.Coordinates[i]);
        var edgeLine = Assert.Single(roads, r => r.IsEdge);
        AssertAt(edge[1], edgeLine.Coordinates[^1]);

        Assert.DoesNotContain(VectorTileParser.ExtractRoadsFromTiles(tiles, includeEdges: false), r => r.IsEdge);

        var parsed = Assert.Single(VectorTileParser.ExtractBuildingsFromTiles(tiles));
        Assert.Equal("3101", parsed.BuildingType);
        var ring = Assert.Single(parsed.Rings);
        // Only the presence of each corner is checked, so the ring's start, winding and closing
        // point are left to the parser.
        foreach (var corner in building) Assert.Contains(ring, p => Math.Abs(p.lat - corner.Y) <= TileUnit && Math.Abs(p.lon - corner.X) <= TileUnit);
    }

    [Fact]
    public void LayerNamesMatchInAnyCase_WithTheirAliases()
    {
        var line = Factory.CreateLineString(new[] { At(0.1, 0.1), At(0.9, 0.9) });
        var square = Factory.CreatePolygon(new[] { At(0.4, 0.4), At(0.5, 0.4), At(0.5, 0.5), At(0.4, 0.4) });
        // ROAD and Building differ from the names RdCL and BldA used above, and rdEDG differs from
        // RdEdg only in case. All three must still be read.
        var tile = WriteTile(("ROAD", Feature(line)), ("rdEDG", Feature(line)), ("Building", Feature(square)));

        var roads = VectorTileParser.ExtractRoads(tile, Coord);
        // Sorting puts false first, so this asks for exactly one centreline and one edge.
        Assert.Equal(new[] { false, true }, roads.Select(r => r.IsEdge).OrderBy(e => e));
        Assert.Single(VectorTileParser.ExtractBuildings(tile, Coord));
    }

    /// <summary>
    /// This is protobuf zigzag encoding for signed deltas: 0→0, −1→1, 1→2, −100→199. The arithmetic
    /// shift by 31 spreads the sign bit.
    /// </summary>
    private static uint ZigZag(int value) => (uint)((value << 1) ^ (value >> 31));

    /// <summary>A tile whose BldA layer holds one polygon feature for each list of rings, written straight to the tile contract.</summary>
    private static byte[] RawBuildings(params (int X, int Y)[][][] features)
    {
        var layer = new Tile.Layer { Name = "BldA", Version = 2, Extent = 4096 };
        foreach (var rings in features)
        {
            var feature = new Tile.Feature { Type = Tile.GeomType.Polygon };
            // The cursor is reset for each feature but carried across its rings, because every
            // coordinate is a delta from the previous point.
            int x = 0, y = 0;
            foreach (var ring in rings)
            {
                for (int i = 0; i < ring.Length; i++)
                {
                    // Before the first point comes MoveTo (id 1, count 1: 1<<3|1 = 9). Before the
                    // second point comes one LineTo (id 2) for all remaining points, so a
                    // four-point ring gives 3<<3|2 = 26.
                    if (i < 2) feature.Geometry.Add(i == 0 ? 9u : (uint)((ring.Length - 1) << 3 | 2));
                    feature.Geometry.Add(ZigZag(ring[i].X - x));
                    feature.Geometry.Add(ZigZag(ring[i].Y - y));
                    (x, y) = ring[i];
                }
                // ClosePath (id 7, count 1: 1<<3|7 = 15) closes the ring, so the first point is
                // never written again.
                feature.Geometry.Add(15);
            }
            layer.Features.Add(feature);
        }
        var tile = new Tile();
        tile.Layers.Add(layer);
        using var stream = new MemoryStream();
        ProtoBuf.Serializer.Serialize(stream, tile);
        return stream.ToArray();
    }

    [Fact]
    public void RingOfFewerThanThreePoints_IsDropped()
    {
        var twoPoints = new[] { (100, 100), (200, 100) };
        var triangle = new[] { (300, 300), (400, 300), (400, 400) };

        // The first feature holds a two-point ring and a triangle, and the second holds only a
        // two-point ring. Getting one building with one three-point ring means short rings are
        // dropped, a feature with no ring left gives no building, and no closing point is added.
        var building = Assert.Single(VectorTileParser.ExtractBuildings(RawBuildings(new[] { twoPoints, triangle }, new[] { twoPoints }), Coord));
        Assert.Equal(3, Assert.Single(building.Rings).Count);
    }

    [Fact]
    public void ContourAltiAndFtCode_AreReadIntoAltitudeAndContourType()
    {
        var line = Factory.CreateLineString(new[] { At(0.1, 0.1), At(0.9, 0.9) });
        var tile = WriteTile(("Cntr", Feature(line, ("alti", 30.0), ("ftCode", 7351L))),
                             ("Cntr", Feature(line, ("alti", 20L), ("ftCode", "7352"))));

        var contours = VectorTileParser.ExtractContours(tile, Coord).OrderBy(c => c.Altitude).ToList();
        // Altitude is read from both a double and a long alti value. Ordered by altitude, ftCode
        // 7352 (a string) must give Intermediate and 7351 (a long) must give Index.
        Assert.Equal(new[] { 20.0, 30.0 }, contours.Select(c => c.Altitude));
        Assert.Equal(new[] { ContourType.Intermediate, ContourType.Index }, contours.Select(c => c.ContourType));
    }

    [Fact]
    public void BytesThatAreNotATile_GiveAnEmptyList()
    {
        // An HTML body that is not a protobuf tile must give an empty list rather than throw.
        Assert.Empty(VectorTileParser.ExtractRoads(Encoding.ASCII.GetBytes("<html>404 Not Found</html>"), Coord));
    }
}
