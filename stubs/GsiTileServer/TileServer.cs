// Replacement for the GSI tile server, from the fetchers' requests: elevation PNG tiles
// (dem5a_png, dem5b_png, dem5c_png) computed from the data file's peaks, and Mapbox vector tiles
// (optimal_bvmap-v1) cut from its features. Every other path answers 404.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Converters;
using NetTopologySuite.IO.VectorTiles;
using NetTopologySuite.IO.VectorTiles.Mapbox;

namespace GsiTileServer;

public sealed class TileServer : IDisposable
{
    private const int TileSize = 256;
    private const double MetersPerDegree = 111320.0;
    private static readonly Regex TilePath = new(@"^/xyz/(dem5[abc]_png/(\d+)/(\d+)/(\d+)\.png|optimal_bvmap-v1/(\d+)/(\d+)/(\d+)\.pbf)$");

    private readonly HttpListener _listener = new();
    private readonly List<(string Layer, IFeature Feature)> _features = new();
    private readonly List<(double Lat, double Lon, double Alti, double Radius)> _peaks = new();
    private readonly ConcurrentDictionary<int, VectorTileTree> _trees = new();

    /// <summary>
    /// Each feature goes into the tile layer that its "layer" property names, its other properties
    /// as attributes. Points of the layer "Peak" also give the heights: at each place the sum of
    /// alti·exp(−(d/radius)²) over the peaks, d in metres.
    /// </summary>
    public TileServer(string dataPath, int port)
    {
        var options = new JsonSerializerOptions();
        options.Converters.Add(new GeoJsonConverterFactory());
        foreach (var feature in JsonSerializer.Deserialize<FeatureCollection>(File.ReadAllText(dataPath), options)!)
        {
            var attributes = new AttributesTable();
            foreach (var name in feature.Attributes.GetNames().Where(n => n != "layer"))
            {
                // Numbers are read as decimal, which the tile writer leaves out.
                var value = feature.Attributes[name];
                attributes.Add(name, value is decimal d ? (decimal.Truncate(d) == d ? (object)(long)d : (double)d) : value);
            }
            string layer = (string)feature.Attributes["layer"];
            _features.Add((layer, new Feature(feature.Geometry, attributes)));
            if (layer == "Peak" && feature.Geometry is Point peak)
                _peaks.Add((peak.Y, peak.X, Convert.ToDouble(attributes["alti"]), Convert.ToDouble(attributes["radius"])));
        }
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var match = TilePath.Match(context.Request.Url!.AbsolutePath);
            // Every path that matches the pattern is answered, at any zoom and any tile number,
            // and each elevation request gets a full tile; the GSI server sends tiles only at the
            // zooms and places where it holds data, and answers 404 elsewhere.
            var body = !match.Success ? null
                : match.Groups[2].Success ? ElevationPng(Number(match, 2), Number(match, 3), Number(match, 4))
                : VectorTile(Number(match, 5), Number(match, 6), Number(match, 7));
            if (body == null)
            {
                response.StatusCode = 404;
            }
            else
            {
                if (match.Groups[5].Success && (context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                {
                    using var gzipped = new MemoryStream();
                    using (var gzip = new GZipStream(gzipped, CompressionLevel.Optimal)) gzip.Write(body);
                    body = gzipped.ToArray();
                    response.AddHeader("Content-Encoding", "gzip");
                }
                response.ContentType = match.Groups[2].Success ? "image/png" : "application/x-protobuf";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SERVER] {context.Request.Url}: {ex.Message}");
            response.StatusCode = 500;
        }
        response.Close();
    }

    private static int Number(Match match, int group) => int.Parse(match.Groups[group].Value);

    /// <summary>
    /// Pixel (px, py) of tile (x, y, z) holds the height at tile position (x + px/256, y + py/256):
    /// n = R·65536 + G·256 + B with height n·0.01 m, a negative height as n + 2^24.
    /// </summary>
    private byte[] ElevationPng(int z, int x, int y)
    {
        const int rowLength = 1 + TileSize * 3;
        var scanlines = new byte[TileSize * rowLength];
        for (int py = 0; py < TileSize; py++)
        {
            for (int px = 0; px < TileSize; px++)
            {
                var (lat, lon) = TileToLatLon(x + px / (double)TileSize, y + py / (double)TileSize, z);
                int n = (int)Math.Round(Height(lat, lon) * 100);
                // A negative height is stored as n + 2^24, as GSI does. The stub never writes
                // GSI's no-data pixel (128, 0, 0), which is n = 2^23, so every pixel of a tile
                // served here has a height.
                if (n < 0) n += 1 << 24;
                int offset = py * rowLength + 1 + px * 3;
                scanlines[offset] = (byte)(n >> 16);
                scanlines[offset + 1] = (byte)(n >> 8);
                scanlines[offset + 2] = (byte)n;
            }
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, TileSize);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), TileSize);
        header[8] = 8; // bit depth
        header[9] = 2; // RGB
        WriteChunk(png, "IHDR", header);
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal)) zlib.Write(scanlines);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    public static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typeAndData);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32.HashToUInt32(typeAndData));
        png.Write(number);
    }

    private double Height(double lat, double lon)
    {
        double height = 0;
        foreach (var peak in _peaks)
        {
            double dx = (lon - peak.Lon) * MetersPerDegree * Math.Cos(peak.Lat * Math.PI / 180.0);
            double dy = (lat - peak.Lat) * MetersPerDegree;
            height += peak.Alti * Math.Exp(-(dx * dx + dy * dy) / (peak.Radius * peak.Radius));
        }
        return height;
    }

    private static (double Lat, double Lon) TileToLatLon(double tileX, double tileY, int zoom)
    {
        double n = 1 << zoom;
        return (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * tileY / n))) * 180.0 / Math.PI, tileX / n * 360.0 - 180.0);
    }

    /// <summary>The tile cut from the features at zoom z, or null when it holds none.</summary>
    private byte[]? VectorTile(int z, int x, int y)
    {
        var tree = _trees.GetOrAdd(z, zoom =>
        {
            var cut = new VectorTileTree();
            foreach (var (layer, feature) in _features) cut.Add(feature, zoom, layer);
            return cut;
        });
        if (!tree.TryGet(new NetTopologySuite.IO.VectorTiles.Tiles.Tile(x, y, z).Id, out var tile) || tile.Layers.All(l => l.Features.Count == 0))
            return null;
        using var stream = new MemoryStream();
        tile.Write(stream, 4096);
        return stream.ToArray();
    }
}
