/*
 * Holds decoded elevation tiles in memory, keyed by zoom and tile X/Y. ElevationTile stores a
 * 256×256 grid of heights addressed as [row, column]. TileCache maps a "zoom/x/y" string key to
 * each tile in a ConcurrentDictionary, so concurrent Get and Set calls do not corrupt the map.
 */
using System.Collections.Concurrent;

namespace GsiElevationMesh;

/// <summary>
/// 標高タイルを表すクラス
/// </summary>
public class ElevationTile
{
    /// <summary>タイル座標</summary>
    public TileCoord Coord { get; set; }

    /// <summary>標高データ（256x256グリッド、m単位）</summary>
    public double[,] Elevations { get; set; }

    /// <summary>タイルが有効かどうか</summary>
    public bool IsValid { get; set; }

    /// <summary>新しいElevationTileを作成</summary>
    public ElevationTile(TileCoord coord)
    {
        Coord = coord;
        Elevations = new double[256, 256];
        IsValid = true;
    }

    /// <summary>指定ピクセルの標高を取得（範囲外の場合は境界値にクランプ）</summary>
    public double GetElevation(int pixelX, int pixelY)
    {
        // Coordinates outside 0..255 are clamped rather than rejected; for example (300, -5) reads
        // Elevations[0, 255]. The array is indexed with Y first.
        if (pixelX < 0) pixelX = 0;
        if (pixelX > 255) pixelX = 255;
        if (pixelY < 0) pixelY = 0;
        if (pixelY > 255) pixelY = 255;

        return Elevations[pixelY, pixelX];
    }
}

/// <summary>
/// 標高データタイルをキャッシュするクラス
/// スレッドセーフな実装
/// </summary>
public class TileCache
{
    private readonly ConcurrentDictionary<string, ElevationTile> _cache;

    /// <summary>新しいTileCacheを作成</summary>
    public TileCache()
    {
        _cache = new ConcurrentDictionary<string, ElevationTile>();
    }

    /// <summary>タイルのキーを生成</summary>
    private static string GetKey(int tileX, int tileY, int zoom)
    {
        // Example: tile (123, 456) at zoom 14 gets the key "14/123/456".
        return $"{zoom}/{tileX}/{tileY}";
    }

    /// <summary>タイルを取得（存在しない場合はnull）</summary>
    public ElevationTile? Get(int tileX, int tileY, int zoom)
    {
        string key = GetKey(tileX, tileY, zoom);
        // A missing key returns null, so callers must tell an absent tile apart from a cached tile
        // whose IsValid is false.
        return _cache.TryGetValue(key, out var tile) ? tile : null;
    }

    /// <summary>指定座標のタイルを取得（存在しない場合はnull）</summary>
    public ElevationTile? Get(TileCoord coord)
    {
        return Get(coord.X, coord.Y, coord.Zoom);
    }

    /// <summary>タイルをキャッシュに保存</summary>
    public void Set(int tileX, int tileY, int zoom, ElevationTile tile)
    {
        string key = GetKey(tileX, tileY, zoom);
        // Indexer assignment replaces any tile already stored under the same key instead of
        // throwing.
        _cache[key] = tile;
    }

    /// <summary>指定座標のタイルをキャッシュに保存</summary>
    public void Set(TileCoord coord, ElevationTile tile)
    {
        Set(coord.X, coord.Y, coord.Zoom, tile);
    }

    /// <summary>タイルがキャッシュに存在するか判定</summary>
    public bool Contains(int tileX, int tileY, int zoom)
    {
        string key = GetKey(tileX, tileY, zoom);
        return _cache.ContainsKey(key);
    }

    /// <summary>指定座標のタイルがキャッシュに存在するか判定</summary>
    public bool Contains(TileCoord coord)
    {
        return Contains(coord.X, coord.Y, coord.Zoom);
    }

    /// <summary>キャッシュをクリア</summary>
    public void Clear()
    {
        _cache.Clear();
    }

    /// <summary>キャッシュ内のタイル数を取得</summary>
    public int Count => _cache.Count;
}
