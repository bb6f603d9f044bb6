// Replacement for the Mapbox.Vector.Tile decoding library, with only the members that the plug-in
// calls. The protobuf message is read with protobuf-net through the public tile contract of
// NetTopologySuite.IO.VectorTiles.Mapbox; the geometry commands are decoded here.
using ProtoBuf;
using Pbf = NetTopologySuite.IO.VectorTiles.Mapbox.Tile;

namespace Mapbox.Vector.Tile;

public static class Tile
{
    public enum GeomType
    {
        Unknown = 0,
        Point = 1,
        LineString = 2,
        Polygon = 3
    }
}

public class Coordinate
{
    public double X { get; set; }
    public double Y { get; set; }
}

public class VectorTileFeature
{
    public string? Id { get; set; }
    public List<KeyValuePair<string, object?>> Attributes { get; set; } = new();

    /// <summary>One list of tile-local points for each part or ring.</summary>
    public List<List<Coordinate>> Geometry { get; set; } = new();
    public Tile.GeomType GeometryType { get; set; }
}

public class VectorTileLayer
{
    public string Name { get; set; } = "";
    public uint Extent { get; set; }
    public List<VectorTileFeature> VectorTileFeatures { get; set; } = new();
}

public static class VectorTileParser
{
    private const uint MoveTo = 1, LineTo = 2, ClosePath = 7;

    public static List<VectorTileLayer> Parse(Stream stream)
    {
        var tile = Serializer.Deserialize<Pbf>(stream);
        return tile.Layers.Select(layer => new VectorTileLayer
        {
            Name = layer.Name,
            Extent = layer.Extent,
            VectorTileFeatures = layer.Features.Select(feature => new VectorTileFeature
            {
                Id = feature.Id.ToString(),
                // Tags are pairs of indices into the layer's keys and values.
                Attributes = Enumerable.Range(0, feature.Tags.Count / 2)
                    .Select(i => new KeyValuePair<string, object?>(layer.Keys[(int)feature.Tags[2 * i]], ValueOf(layer.Values[(int)feature.Tags[2 * i + 1]])))
                    .ToList(),
                Geometry = DecodeGeometry(feature.Geometry),
                GeometryType = (Tile.GeomType)(int)feature.Type
            }).ToList()
        }).ToList();
    }

    private static object? ValueOf(Pbf.Value value)
    {
        if (value.HasStringValue) return value.StringValue;
        if (value.HasDoubleValue) return value.DoubleValue;
        if (value.HasFloatValue) return value.FloatValue;
        if (value.HasIntValue) return value.IntValue;
        if (value.HasSIntValue) return value.SintValue;
        if (value.HasUIntValue) return value.UintValue;
        if (value.HasBoolValue) return value.BoolValue;
        return null;
    }

    /// <summary>
    /// Each command integer holds the command id in its low 3 bits and a repeat count above them;
    /// MoveTo and LineTo are followed by zigzag-encoded X and Y deltas from the last point. MoveTo
    /// starts a new part; ClosePath adds no point, so a ring does not repeat its first point.
    /// </summary>
    private static List<List<Coordinate>> DecodeGeometry(List<uint> commands)
    {
        var parts = new List<List<Coordinate>>();
        List<Coordinate>? part = null;
        long x = 0, y = 0;
        int i = 0;
        while (i < commands.Count)
        {
            uint command = commands[i] & 7, count = commands[i] >> 3;
            i++;
            if (command == ClosePath) continue;
            if (command != MoveTo && command != LineTo)
                throw new InvalidDataException($"Unknown geometry command {command}");
            for (uint n = 0; n < count; n++)
            {
                x += ZigZag(commands[i++]);
                y += ZigZag(commands[i++]);
                if (command == MoveTo || part == null) parts.Add(part = new List<Coordinate>());
                part.Add(new Coordinate { X = x, Y = y });
            }
        }
        return parts;
    }

    private static long ZigZag(uint value) => (value >> 1) ^ -(long)(value & 1);
}
