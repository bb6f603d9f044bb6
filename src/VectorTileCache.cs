using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace GsiElevationMesh;

/// <summary>
/// ベクトルタイルキャッシュ
/// ズームレベルごとにキャッシュキーを管理し、タイルデータを保持
/// </summary>
public class VectorTileCache
{
    private readonly ConcurrentDictionary<string, byte[]> _cache;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public VectorTileCache()
    {
        _cache = new ConcurrentDictionary<string, byte[]>();
    }

    /// <summary>
    /// キャッシュキーを生成
    /// </summary>
    private static string GetKey(int tileX, int tileY, int zoom)
    {
        // The "v" prefix separates vector tile keys from elevation tile keys.
        return $"v{zoom}/{tileX}/{tileY}";
    }

    /// <summary>
    /// タイルデータを取得
    /// </summary>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>PBFデータ（存在しない場合はnull）</returns>
    public byte[]? Get(int tileX, int tileY, int zoom)
    {
        var key = GetKey(tileX, tileY, zoom);
        // The stored array itself is returned, so callers that modify it change the cached copy.
        return _cache.TryGetValue(key, out var data) ? data : null;
    }

    /// <summary>
    /// タイルデータを取得（TileCoord版）
    /// </summary>
    /// <param name="coord">タイル座標</param>
    /// <returns>PBFデータ（存在しない場合はnull）</returns>
    public byte[]? Get(TileCoord coord)
    {
        return Get(coord.X, coord.Y, coord.Zoom);
    }

    /// <summary>
    /// タイルデータをキャッシュに保存
    /// </summary>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <param name="data">PBFデータ</param>
    public void Set(int tileX, int tileY, int zoom, byte[] data)
    {
        var key = GetKey(tileX, tileY, zoom);
        // Overwrites without a check; concurrent fetches of the same tile store whichever result
        // finishes last.
        _cache[key] = data;
    }

    /// <summary>
    /// タイルデータをキャッシュに保存（TileCoord版）
    /// </summary>
    /// <param name="coord">タイル座標</param>
    /// <param name="data">PBFデータ</param>
    public void Set(TileCoord coord, byte[] data)
    {
        Set(coord.X, coord.Y, coord.Zoom, data);
    }

    /// <summary>
    /// タイルがキャッシュに存在するかチェック
    /// </summary>
    public bool Contains(int tileX, int tileY, int zoom)
    {
        var key = GetKey(tileX, tileY, zoom);
        return _cache.ContainsKey(key);
    }

    /// <summary>
    /// タイルがキャッシュに存在するかチェック（TileCoord版）
    /// </summary>
    public bool Contains(TileCoord coord)
    {
        return Contains(coord.X, coord.Y, coord.Zoom);
    }

    /// <summary>
    /// キャッシュをクリア
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
    }

    /// <summary>
    /// キャッシュのタイル数を取得
    /// </summary>
    public int Count => _cache.Count;
}
