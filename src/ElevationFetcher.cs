/*
 * Downloads elevation tiles as PNG images, decodes them with a built-in PNG reader and stores the
 * results in a TileCache that ElevationInterpolator reads later. For each tile coordinate the
 * cache is checked first, then the three tile sources are tried in order with retries. The first
 * successful download is inflated, unfiltered into RGB bytes, and each pixel is turned into
 * meters. When every source fails, an empty tile is stored instead of an exception being thrown.
 * FetchTilesAsync runs up to four single-tile fetches at once against the same HttpClient and
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace GsiElevationMesh;

public class ElevationFetcher : IDisposable
{
    /// <summary>
    /// Up to three attempts per source, with waits of 1000 ms and then 2000 ms between them; the
    /// timeout applies to each HTTP request.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 1000;
    private const int TimeoutSeconds = 30;

    private readonly HttpClient _httpClient;
    private readonly TileCache _cache;
    private bool _disposed;

    /// <summary>
    /// Tried in this order; a later source is only asked when the earlier one returned 404 or
    /// failed on every attempt.
    /// </summary>
    private static readonly string[] TileUrls = new[]
    {
        "https://cyberjapandata.gsi.go.jp/xyz/dem5a_png",
        "https://cyberjapandata.gsi.go.jp/xyz/dem5b_png",
        "https://cyberjapandata.gsi.go.jp/xyz/dem5c_png"
    };

    /// <summary>
    /// Without a cache argument a private TileCache is created, reachable through Cache so callers
    /// can hand it to an ElevationInterpolator.
    /// </summary>
    public ElevationFetcher(TileCache? cache = null)
    {
        _cache = cache ?? new TileCache();
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
        };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "GsiElevationMesh/1.0");
    }

    public TileCache Cache => _cache;

    /// <summary>
    /// The GSI_TILE_SERVER setting (scheme, host and port), when set, takes the place of the GSI
    /// server in a tile URL.
    /// </summary>
    internal static string WithServer(string url)
    {
        var server = Environment.GetEnvironmentVariable("GSI_TILE_SERVER");
        return string.IsNullOrEmpty(server) ? url : url.Replace("https://cyberjapandata.gsi.go.jp", server.TrimEnd('/'));
    }

    public async Task<ElevationTile> FetchTileAsync(int tileX, int tileY, int zoom, CancellationToken cancellationToken = default)
    {
        return await FetchTileAsync(new TileCoord(tileX, tileY, zoom), cancellationToken).ConfigureAwait(false);
    }

    public async Task<ElevationTile> FetchTileAsync(TileCoord coord, CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"[DEBUG] FetchTileAsync: coord={coord}");

        // A cached tile, including an empty one stored after earlier failures, is returned without
        // any network request.
        var cached = _cache.Get(coord);
        if (cached != null)
        {
            Console.WriteLine($"[DEBUG] FetchTileAsync: cache hit for {coord}");
            return cached;
        }

        byte[]? pngData = null;
        foreach (var baseUrl in TileUrls)
        {
            string url = WithServer($"{baseUrl}/{coord.Zoom}/{coord.X}/{coord.Y}.png");
            Console.WriteLine($"[DEBUG] FetchTileAsync: trying {url}");

            int retry = 0;
            while (retry < MaxRetries)
            {
                try
                {
                    using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
                    // A 404 leaves this source at once without retrying, because the tile is
                    // absent there and asking again would not change that.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        Console.WriteLine($"[DEBUG] FetchTileAsync: 404 for {url}");
                        break;
                    }
                    response.EnsureSuccessStatusCode();
                    pngData = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    Console.WriteLine($"[DEBUG] FetchTileAsync: downloaded {pngData.Length} bytes from {baseUrl}");
                    break;
                }
                catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (retry < MaxRetries - 1)
                {
                    Console.WriteLine($"[DEBUG] FetchTileAsync: retry {retry + 1} due to {ex.Message}");
                    await Task.Delay(RetryDelayMs * (retry + 1), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The last attempt's failure moves on to the next source.
                    Console.WriteLine($"[DEBUG] FetchTileAsync: {url} failed: {ex.Message}");
                }
                retry++;
            }

            if (pngData != null)
            {
                break;
            }
        }

        // The empty tile is stored under coord just as a decoded tile would be, so a later call
        // for this coordinate finds it in the cache instead of downloading again.
        if (pngData == null)
        {
            Console.WriteLine($"[DEBUG] FetchTileAsync: all sources failed for {coord}, creating empty tile");
            var emptyTile = CreateEmptyTile(coord);
            _cache.Set(coord, emptyTile);
            Console.WriteLine($"[DEBUG] FetchTileAsync: cache count after set = {_cache.Count}");
            return emptyTile;
        }

        // A download that does not decode still yields a tile: ParsePngToElevation returns it with
        // its elevations unfilled.
        var tile = ParsePngToElevation(pngData, coord);
        _cache.Set(coord, tile);
        Console.WriteLine($"[DEBUG] FetchTileAsync: stored tile {coord}, cache count = {_cache.Count}");
        return tile;
    }

    /// <summary>
    /// Results come back in the same order as the input coordinates, because Task.WhenAll keeps
    /// task order. An exception from any single fetch surfaces from the await on WhenAll.
    /// </summary>
    public async Task<List<ElevationTile>> FetchTilesAsync(IEnumerable<TileCoord> tiles, IProgress<(int completed, int total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var tileList = new List<TileCoord>(tiles);
        var results = new List<ElevationTile>();
        int completed = 0;
        // Caps concurrent downloads at four.
        var semaphore = new SemaphoreSlim(4);

        var tasks = new List<Task<ElevationTile>>();

        foreach (var coord in tileList)
        {
            // The wait sits in the loop before Task.Run, so no more than four tasks are ever
            // started ahead of a release; cancellation during the wait stops queuing further
            // tiles.
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            var task = Task.Run(async () =>
            {
                try
                {
                    var tile = await FetchTileAsync(coord, cancellationToken).ConfigureAwait(false);
                    // Fetches finish on several threads, so the counter is bumped atomically and
                    // each report carries a distinct completed value.
                    int done = Interlocked.Increment(ref completed);
                    progress?.Report((done, tileList.Count));
                    return tile;
                }
                finally
                {
                    semaphore.Release();
                }
            }, cancellationToken);
            tasks.Add(task);
        }

        var fetchedTiles = await Task.WhenAll(tasks).ConfigureAwait(false);
        results.AddRange(fetchedTiles);

        return results;
    }

    public ElevationTile ParsePngToElevation(byte[] pngData, TileCoord coord)
    {
        var tile = new ElevationTile(coord);

        Console.WriteLine($"[DEBUG] ParsePngToElevation: coord={coord}, pngData.Length={pngData?.Length ?? 0}");

        using var ms = new MemoryStream(pngData);
        // pixels holds 256 by 256 RGB triples row by row, or null when the PNG could not be read.
        var pixels = DecodePng(pngData);

        Console.WriteLine($"[DEBUG] DecodePng result: pixels={(pixels == null ? "null" : $"length={pixels.Length}")}");

        if (pixels != null)
        {
            double minElev = double.MaxValue;
            double maxElev = double.MinValue;

            for (int py = 0; py < 256; py++)
            {
                for (int px = 0; px < 256; px++)
                {
                    // Three bytes per pixel, rows of 256; pixel (px 1, py 2) starts at (2*256+1)*3
                    // = 1539, and the tile array is indexed [row, column].
                    int idx = (py * 256 + px) * 3;
                    byte r = pixels[idx];
                    byte g = pixels[idx + 1];
                    byte b = pixels[idx + 2];

                    double elev = CalculateElevation(r, g, b);
                    tile.Elevations[py, px] = elev;
                    if (elev < minElev) minElev = elev;
                    if (elev > maxElev) maxElev = elev;
                }
            }

            Console.WriteLine($"[DEBUG] Elevation range: min={minElev:F2}m, max={maxElev:F2}m");
            int centerIdx = (128 * 256 + 128) * 3;
            Console.WriteLine($"[DEBUG] Center pixel RGB: ({pixels[centerIdx]}, {pixels[centerIdx + 1]}, {pixels[centerIdx + 2]})");
        }
        else
        {
            Console.WriteLine($"[ERROR] PNG decoding failed for tile {coord}");
        }

        return tile;
    }

    /// <summary>
    /// Reads the three bytes as one 24-bit number in hundredths of a meter, with the top bit as a
    /// sign. RGB (0,1,0) is 256, giving 2.56 m; (255,255,255) is 16777215, which minus 2^24 gives
    /// -1 and so -0.01 m. The single triple (128,0,0) is mapped to 0.
    /// </summary>
    private static double CalculateElevation(byte r, byte g, byte b)
    {
        if (r == 128 && g == 0 && b == 0) return 0.0;
        int elevation = (r << 16) + (g << 8) + b;
        if (elevation < (1 << 23)) return elevation * 0.01;
        return (elevation - (1 << 24)) * 0.01;
    }

    private static ElevationTile CreateEmptyTile(TileCoord coord)
    {
        return new ElevationTile(coord);
    }

    /// <summary>
    /// Minimal PNG reader that returns RGB bytes for 256 by 256 images only; any exception or unmet
    /// check gives null rather than an error.
    /// </summary>
    private static byte[]? DecodePng(byte[] pngData)
    {
        try
        {
            using var ms = new MemoryStream(pngData);
            using var reader = new BinaryReader(ms);

            // Only the first four signature bytes are compared.
            var signature = reader.ReadBytes(8);
            if (signature.Length < 8 ||
                signature[0] != 0x89 ||
                signature[1] != 0x50 ||
                signature[2] != 0x4E ||
                signature[3] != 0x47)
            {
                return null;
            }

            int width = 0, height = 0, colorType = 0;
            List<byte> idatData = new List<byte>();

            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC;
            // CRCs are read past but not checked.
            while (ms.Position < ms.Length)
            {
                int length = ReadBigEndianInt32(reader);
                string chunkType = new string(reader.ReadChars(4));

                if (chunkType == "IHDR")
                {
                    width = ReadBigEndianInt32(reader);
                    height = ReadBigEndianInt32(reader);
                    byte bitDepth = reader.ReadByte();
                    colorType = reader.ReadByte();
                    // Skips the compression, filter and interlace bytes, then the CRC.
                    reader.ReadBytes(3);
                    reader.ReadBytes(4);
                }
                else if (chunkType == "IDAT")
                {
                    // IDAT payloads are concatenated because the zlib stream may be split across
                    // several chunks.
                    idatData.AddRange(reader.ReadBytes(length));
                    reader.ReadBytes(4);
                }
                else if (chunkType == "IEND")
                {
                    break;
                }
                else
                {
                    // Unknown chunks are skipped by their data length plus the CRC.
                    reader.ReadBytes(length + 4);
                }
            }

            if (width != 256 || height != 256)
            {
                return null;
            }

            var filteredData = DecompressZlib(idatData.ToArray());
            if (filteredData == null) return null;

            return UnfilterPng(filteredData, width, height, colorType);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PNG stores integers big-endian, so the bytes are reversed on little-endian machines before
    /// BitConverter reads them.
    /// </summary>
    private static int ReadBigEndianInt32(BinaryReader reader)
    {
        var bytes = reader.ReadBytes(4);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }
        return BitConverter.ToInt32(bytes, 0);
    }

    private static byte[]? DecompressZlib(byte[] data)
    {
        try
        {
            // Skips the 2-byte zlib header because DeflateStream reads raw deflate data; input
            // shorter than two bytes throws and returns null.
            using var ms = new MemoryStream(data, 2, data.Length - 2);
            using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static byte[]? UnfilterPng(byte[] data, int width, int height, int colorType)
    {
        // Color type 6 carries four bytes per pixel, while type 2 and any other value are treated
        // as three.
        int bytesPerPixel = colorType == 2 ? 3 : (colorType == 6 ? 4 : 3);
        int scanlineLength = width * bytesPerPixel;
        var result = new byte[width * height * 3];
        var prevLine = new byte[scanlineLength];
        var currentLine = new byte[scanlineLength];

        int offset = 0;
        int i = 0;

        for (int y = 0; y < height; y++)
        {
            // Truncated data ends the loop early; the rows never reached stay zero in the result
            // and decode as 0 m.
            if (offset >= data.Length) break;

            // Every scanline starts with one filter-type byte ahead of its pixel bytes.
            byte filterType = data[offset++];
            Array.Copy(data, offset, currentLine, 0, Math.Min(scanlineLength, data.Length - offset));
            offset += scanlineLength;

            for (int x = 0; x < scanlineLength; x++)
            {
                // Neighbours are the same channel one pixel left, the byte above, and the one
                // above-left; outside the image they count as zero, and prevLine starts all zero
                // for the first row.
                byte left = x >= bytesPerPixel ? currentLine[x - bytesPerPixel] : (byte)0;
                byte up = prevLine[x];
                byte upLeft = x >= bytesPerPixel ? prevLine[x - bytesPerPixel] : (byte)0;

                switch (filterType)
                {
                    case 0:
                        break;
                    case 1:
                        // Sums wrap modulo 256 through the byte cast, as the PNG filters require.
                        currentLine[x] = (byte)(currentLine[x] + left);
                        break;
                    case 2:
                        currentLine[x] = (byte)(currentLine[x] + up);
                        break;
                    case 3:
                        // Integer average; left 200 and up 101 give 150.
                        currentLine[x] = (byte)(currentLine[x] + (left + up) / 2);
                        break;
                    case 4:
                        currentLine[x] = (byte)(currentLine[x] + PaethPredictor(left, up, upLeft));
                        break;
                }
            }

            // Only the first three bytes of each pixel are copied, so an alpha channel is dropped.
            for (int x = 0; x < width; x++)
            {
                result[i++] = currentLine[x * bytesPerPixel];
                result[i++] = currentLine[x * bytesPerPixel + 1];
                result[i++] = currentLine[x * bytesPerPixel + 2];
            }

            // Swapping reuses the two buffers: the row just decoded becomes the row above for the
            // next pass.
            var temp = prevLine;
            prevLine = currentLine;
            currentLine = temp;
        }

        return result;
    }

    /// <summary>
    /// Picks whichever neighbour is closest to a + b - c, with ties going to a, then b. For a=10,
    /// b=20 and c=15, p is 15 and the distances are 5, 5 and 0, so c is returned.
    /// </summary>
    private static byte PaethPredictor(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        if (pb <= pc) return b;
        return c;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the HttpClient is released; the cache is left untouched.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _httpClient?.Dispose();
            }
            _disposed = true;
        }
    }
}
