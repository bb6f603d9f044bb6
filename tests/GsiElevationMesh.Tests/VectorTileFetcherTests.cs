/*
 * Runs VectorTileFetcher against a LoopbackServer that records request paths. It checks that a
 * miss or an error at optimal_bvmap-v1 falls back to experimental_bvmap, and that a gzipped body
 * comes back decompressed.
 */
using System.IO.Compression;

namespace GsiElevationMesh.Tests;

/// <summary>
/// xUnit runs the tests of one named collection one after another, never in parallel with each
/// other.
/// </summary>
[Collection("Process state")]
public class VectorTileFetcherTests
{
    [Fact]
    public async Task NotFoundAtOptimalBvmap_FallsBackToExperimental_AndGzipBodyIsDecompressed()
    {
        var pbf = new byte[] { 0x1a, 0x03, 0x0a, 0x01, 0x41 };
        var gzipped = new MemoryStream();
        // Disposing the GZipStream writes its final block first, and ToArray still works on the
        // closed MemoryStream.
        using (var gzip = new GZipStream(gzipped, CompressionMode.Compress)) gzip.Write(pbf);
        using var server = new LoopbackServer(path => path.StartsWith("/xyz/experimental_bvmap/") ? gzipped.ToArray() : null);
        using var fetcher = new VectorTileFetcher();

        Assert.Equal(pbf, await fetcher.FetchTileAsync(58211, 25806, 16));
        Assert.Equal(new[] { "/xyz/optimal_bvmap-v1/16/58211/25806.pbf", "/xyz/experimental_bvmap/16/58211/25806.pbf" }, server.Paths);
    }

    [Fact]
    public async Task ServerErrorAtOptimalBvmapOnEveryAttempt_FallsBackToExperimental_AndABatchKeepsItsTiles()
    {
        var pbf = new byte[] { 0x1a, 0x03, 0x0a, 0x01, 0x41 };
        using var server = new LoopbackServer(_ => pbf, path => path.StartsWith("/xyz/optimal_bvmap-v1/"));
        using var fetcher = new VectorTileFetcher();

        var tiles = await fetcher.FetchTilesAsync(new[] { new TileCoord(58211, 25806, 16) });
        Assert.Equal(pbf, tiles[new TileCoord(58211, 25806, 16)]);
        // Four requests are recorded in all: the retried attempts at the failing optimal path,
        // then the single experimental request that succeeds.
        Assert.Equal(4, server.Paths.Count);
    }
}
