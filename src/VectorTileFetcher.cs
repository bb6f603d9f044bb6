using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace GsiElevationMesh;

/// <summary>
/// ベクトルタイル取得クラス
/// 国土地理院のベクトルタイル標準（PBF）を取得
/// </summary>
public class VectorTileFetcher : IDisposable
{
    /// <summary>国土地理院ベクトルタイル標準のURLテンプレート</summary>
    private const string TileUrlTemplate = "https://cyberjapandata.gsi.go.jp/xyz/optimal_bvmap-v1/{0}/{1}/{2}.pbf";

    /// <summary>フォールバック用（実用的ベクトルタイル）</summary>
    private const string FallbackTileUrlTemplate = "https://cyberjapandata.gsi.go.jp/xyz/experimental_bvmap/{0}/{1}/{2}.pbf";

    /// <summary>最大リトライ回数</summary>
    private const int MaxRetries = 3;

    /// <summary>リトライ待機時間（ミリ秒）</summary>
    private const int RetryDelayMs = 1000;

    /// <summary>HTTPタイムアウト（秒）</summary>
    private const int TimeoutSeconds = 30;

    private readonly HttpClient _httpClient;
    private readonly VectorTileCache _cache;
    private bool _disposed;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="cache">ベクトルタイルキャッシュ</param>
    public VectorTileFetcher(VectorTileCache? cache = null)
    {
        _cache = cache ?? new VectorTileCache();
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(TimeoutSeconds)
        };
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "GsiElevationMesh/1.0");
        // Setting Accept-Encoding by hand turns off automatic decompression, so gzip bodies may
        // arrive raw; DecompressIfGzipped handles them.
        _httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
    }

    /// <summary>
    /// キャッシュにアクセス
    /// </summary>
    public VectorTileCache Cache => _cache;

    /// <summary>
    /// 単一タイル取得（キャッシュ優先）
    /// </summary>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>PBFデータ（取得失敗時はnull）</returns>
    public async Task<byte[]?> FetchTileAsync(int tileX, int tileY, int zoom, CancellationToken cancellationToken = default)
    {
        return await FetchTileAsync(new TileCoord(tileX, tileY, zoom), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 単一タイル取得（キャッシュ優先）
    /// </summary>
    /// <param name="coord">タイル座標</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>PBFデータ（取得失敗時はnull）</returns>
    public async Task<byte[]?> FetchTileAsync(TileCoord coord, CancellationToken cancellationToken = default)
    {
        // キャッシュから取得を試行
        var cached = _cache.Get(coord);
        // A cached hit skips the network entirely; failed tiles are never cached, so they are
        // requested again on the next call.
        if (cached != null)
        {
            return cached;
        }

        // キャッシュにない場合は取得
        var urls = new[]
        {
            ElevationFetcher.WithServer(string.Format(TileUrlTemplate, coord.Zoom, coord.X, coord.Y)),
            ElevationFetcher.WithServer(string.Format(FallbackTileUrlTemplate, coord.Zoom, coord.X, coord.Y))
        };

        byte[]? pbfData = null;

        foreach (var url in urls)
        {
            int retry = 0;
            while (retry < MaxRetries)
            {
                try
                {
                    using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);

                    // A 404 is treated as final for this URL and moves straight to the fallback,
                    // with no retry.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        break; // 次のURLを試す
                    }

                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                    // gzip圧縮されている場合は解凍
                    pbfData = DecompressIfGzipped(content);
                    break;
                }
                catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // An HttpClient timeout also throws TaskCanceledException, but without the
                    // caller's cancellation, so a timeout is retried like any other failure.
                    throw; // キャンセルは即座に伝播
                }
                catch (Exception) when (retry < MaxRetries - 1)
                {
                    // The delay grows linearly: 1 s after the first failure, then 2 s. On the last
                    // attempt the filter fails and the next catch moves on to the fallback URL.
                    await Task.Delay(RetryDelayMs * (retry + 1), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // 最後の試行も失敗した場合は次のURLを試す
                }

                retry++;
            }

            // The fallback URL is tried only if the primary URL gave no data.
            if (pbfData != null)
            {
                break;
            }
        }

        if (pbfData != null)
        {
            _cache.Set(coord, pbfData);
        }

        return pbfData;
    }

    /// <summary>
    /// 複数タイルを並列取得
    /// </summary>
    /// <param name="tiles">タイル座標のコレクション</param>
    /// <param name="progress">進捗コールバック（完了件数、総件数）</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    /// <returns>タイル座標とPBFデータの辞書</returns>
    public async Task<Dictionary<TileCoord, byte[]?>> FetchTilesAsync(
        IEnumerable<TileCoord> tiles,
        IProgress<(int completed, int total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var tileList = tiles.ToList();
        var results = new Dictionary<TileCoord, byte[]?>();
        var completed = 0;

        // 並列度を制限（同時接続数）
        var semaphore = new SemaphoreSlim(4);
        var tasks = new List<Task<(TileCoord coord, byte[]? data)>>();

        foreach (var coord in tileList)
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

            var task = Task.Run(async () =>
            {
                try
                {
                    var data = await FetchTileAsync(coord, cancellationToken).ConfigureAwait(false);
                    var done = Interlocked.Increment(ref completed);
                    // Each report carries the count its own increment returned, but reports can
                    // arrive out of order across threads.
                    progress?.Report((done, tileList.Count));
                    return (coord, data);
                }
                finally
                {
                    semaphore.Release();
                }
            }, cancellationToken);

            tasks.Add(task);
        }

        // A tile that fails after every retry comes back as null; only a cancellation makes
        // WhenAll throw, and results from the other tiles are then lost.
        var taskResults = await Task.WhenAll(tasks).ConfigureAwait(false);

        foreach (var (coord, data) in taskResults)
        {
            results[coord] = data;
        }

        return results;
    }

    /// <summary>
    /// バイト配列がgzip圧縮されている場合は解凍
    /// </summary>
    private static byte[]? DecompressIfGzipped(byte[]? data)
    {
        // Too short to carry the two-byte gzip header, so it is returned unchanged.
        if (data == null || data.Length < 2)
            return data;

        // gzipマジックナンバー: 0x1f, 0x8b
        if (data[0] == 0x1f && data[1] == 0x8b)
        {
            try
            {
                using var input = new MemoryStream(data);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                using var output = new MemoryStream();
                gzip.CopyTo(output);
                return output.ToArray();
            }
            catch
            {
                // If decompression fails, no data is returned, so nothing corrupt is cached.
                return null; // 解凍失敗時はnullを返す
            }
        }

        return data;
    }

    /// <summary>
    /// リソースを解放
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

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
