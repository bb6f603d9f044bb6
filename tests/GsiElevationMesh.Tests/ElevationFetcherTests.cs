/*
 * Builds elevation PNGs in memory, with heights in the three-byte RGB height encoding. It checks
 * that every scanline filter, and RGBA as well as RGB, decodes back to the heights, and that a
 * tile of the wrong size gives zeros. Fetch tests put a LoopbackServer in front of the fetcher.
 * They check that it moves from dem5a to dem5b on a 404 or on repeated 500s, and that a tile no
 * source holds is cached and not asked for again.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using GsiTileServer;

namespace GsiElevationMesh.Tests;

[Collection("Process state")]
public class ElevationFetcherTests
{
    private static readonly TileCoord Coord = new(29105, 12903, 15);

    /// <summary>A height for each pixel: negative on the left, no data on one diagonal.</summary>
    private static double? Height(int px, int py) => (px + py) % 37 == 0 ? null : (px - 100) * 1.37 + py * 0.29;

    /// <summary>n = R·65536 + G·256 + B with height n·0.01 m, a negative height as n + 2^24; (128, 0, 0) is no data.</summary>
    private static (byte R, byte G, byte B) Encode(double? height)
    {
        if (height == null) return (128, 0, 0);
        int n = (int)Math.Round(height.Value * 100);
        if (n < 0) n += 1 << 24;
        return ((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }

    /// <summary>An 8-bit RGB or RGBA PNG of Height, every scanline written with the given filter type.</summary>
    internal static byte[] Png(byte filter, bool alpha = false, int size = 256)
    {
        // bpp is the bytes per pixel: 3 for RGB, or 4 for RGBA with the alpha byte fixed at 255.
        int bpp = alpha ? 4 : 3, stride = size * bpp;
        var rows = new byte[size][];
        for (int y = 0; y < size; y++)
        {
            rows[y] = new byte[stride];
            for (int x = 0; x < size; x++)
            {
                var (r, g, b) = Encode(Height(x, y));
                rows[y][x * bpp] = r;
                rows[y][x * bpp + 1] = g;
                rows[y][x * bpp + 2] = b;
                if (alpha) rows[y][x * bpp + 3] = 255;
            }
        }
        var scanlines = new MemoryStream();
        for (int y = 0; y < size; y++)
        {
            scanlines.WriteByte(filter);
            for (int i = 0; i < stride; i++)
            {
                // The neighbours are raw, unfiltered bytes one pixel to the left or one row up,
                // taken as 0 past the first column or row, as PNG filtering defines them. Paeth
                // picks whichever of left, up and upLeft is nearest to p, with ties going to left
                // and then up. Average uses the floor of the sum over two.
                int left = i >= bpp ? rows[y][i - bpp] : 0, up = y > 0 ? rows[y - 1][i] : 0, upLeft = i >= bpp && y > 0 ? rows[y - 1][i - bpp] : 0;
                int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                int predictor = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    _ => pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft
                };
                // The byte cast wraps the difference modulo 256, which the decoder undoes by
                // adding the predictor back.
                scanlines.WriteByte((byte)(rows[y][i] - predictor));
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), size);
        // The header gives bit depth 8 and colour type 6 (RGBA) or 2 (RGB). The last three bytes
        // stay 0: deflate compression, adaptive filtering and no interlace.
        header[8] = 8;
        header[9] = (byte)(alpha ? 6 : 2);
        var compressed = new MemoryStream();
        // The zlib stream must be disposed before compressed.ToArray, so that its last block and
        // checksum are written.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest)) zlib.Write(scanlines.ToArray());
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        TileServer.WriteChunk(png, "IHDR", header);
        TileServer.WriteChunk(png, "IDAT", compressed.ToArray());
        TileServer.WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void AssertHeights(ElevationTile tile)
    {
        for (int py = 0; py < 256; py++)
            for (int px = 0; px < 256; px++)
                Assert.Equal(Height(px, py) ?? 0, tile.Elevations[py, px], 6);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(2, false)]
    [InlineData(3, false)]
    [InlineData(4, false)]
    [InlineData(4, true)]
    public void EachScanlineFilter_DecodesToThePixelsHeights(byte filter, bool alpha)
    {
        using var fetcher = new ElevationFetcher();
        AssertHeights(fetcher.ParsePngToElevation(Png(filter, alpha), Coord));
    }

    [Fact]
    public void PngNot256Square_GivesATileOfZeros()
    {
        using var fetcher = new ElevationFetcher();
        var tile = fetcher.ParsePngToElevation(Png(0, size: 128), Coord);
        Assert.All(tile.Elevations.Cast<double>(), h => Assert.Equal(0, h));
    }

    [Fact]
    public async Task NotFoundAtDem5a_FallsBackToDem5b()
    {
        using var server = new LoopbackServer(path => path.StartsWith("/xyz/dem5b_png/") ? Png(0) : null);
        using var fetcher = new ElevationFetcher();

        AssertHeights(await fetcher.FetchTileAsync(Coord));
        // The request paths run in z/x/y order, and dem5a is asked before dem5b.
        Assert.Equal(new[] { "/xyz/dem5a_png/15/29105/12903.png", "/xyz/dem5b_png/15/29105/12903.png" }, server.Paths);
    }

    [Fact]
    public async Task ServerErrorAtDem5aOnEveryAttempt_FallsBackToDem5b()
    {
        using var server = new LoopbackServer(_ => Png(0), path => path.StartsWith("/xyz/dem5a_png/"));
        using var fetcher = new ElevationFetcher();

        AssertHeights(await fetcher.FetchTileAsync(Coord));
        // Four requests in all: the dem5a attempts, each answered with a 500, and the single dem5b
        // request that succeeds.
        Assert.Equal(4, server.Paths.Count);
    }

    [Fact]
    public async Task TileThatNoSourceHolds_IsCachedEmptyAndNotAskedForAgain()
    {
        using var server = new LoopbackServer(_ => null);
        using var fetcher = new ElevationFetcher();

        await fetcher.FetchTileAsync(Coord);
        var tile = await fetcher.FetchTileAsync(Coord);

        // All three requests come from the first fetch. The second fetch is served from the cache
        // and asks no source again.
        Assert.Equal(3, server.Paths.Count);
        Assert.True(fetcher.Cache.Contains(Coord));
        Assert.All(tile.Elevations.Cast<double>(), h => Assert.Equal(0, h));
    }
}
