using System;
using System.Collections.Generic;

namespace GsiElevationMesh;

/// <summary>
/// タイル座標を表す構造体
/// </summary>
public struct TileCoord
{
    /// <summary>タイルX座標</summary>
    public int X { get; set; }

    /// <summary>タイルY座標</summary>
    public int Y { get; set; }

    /// <summary>ズームレベル</summary>
    public int Zoom { get; set; }

    /// <summary>
    /// TileCoord is a value type with value equality, which is why it can be used as a dictionary
    /// key in FetchTilesAsync.
    /// </summary>
    public TileCoord(int x, int y, int zoom)
    {
        X = x;
        Y = y;
        Zoom = zoom;
    }

    public override string ToString() => $"({X}, {Y}, z{Zoom})";
}

/// <summary>
/// タイル座標計算クラス
/// 緯度経度とタイル座標の相互変換を行う
/// </summary>
public static class TileCalculator
{
    /// <summary>タイルサイズ（ピクセル）</summary>
    private const int TileSize = 256;

    /// <summary>
    /// 緯度経度からタイル座標を計算
    /// </summary>
    /// <param name="lat">緯度</param>
    /// <param name="lon">経度</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>タイル座標</returns>
    public static TileCoord LatLonToTile(double lat, double lon, int zoom)
    {
        // 2^zoom（ズームレベルに応じたタイル数）
        int n = 1 << zoom;

        // X座標の計算: (経度 + 180) / 360 * n
        // 経度180度が最大X値、-180度が最小X値
        // Y座標の計算: タイルYは上から下に増加
        int tileX = (int)Math.Floor((lon + 180.0) / 360.0 * n);

        // Yの計算: ウェブメルカトル図法に基づく
        // latRad = lat * π / 180
        double latRad = lat * Math.PI / 180.0;
        // yFraction = (1 - ln(tan(latRad) + sec(latRad)) / π) / 2
        double yFraction = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0;
        // tileY = yFraction * n
        int tileY = (int)Math.Floor(yFraction * n);

        // デバッグ: 最初の計算結果を出力
        if (_tileCalcDebugCount < 3)
        {
            // Logs only the first three calls across the whole process; the counter is static and
            // its increment is not thread-safe.
            Console.WriteLine($"[DEBUG] LatLonToTile: lat={lat:F6}, lon={lon:F6}, zoom={zoom}");
            Console.WriteLine($"[DEBUG]   n={n}, tileX={tileX}, latRad={latRad:F6}, yFraction={yFraction:F6}, tileY={tileY}");
            _tileCalcDebugCount++;
        }

        // 境界チェック
        tileX = Math.Max(0, Math.Min(n - 1, tileX));
        // Clamping keeps latitudes beyond the Mercator limit and lon = 180 inside the grid.
        // Example: at zoom 2, lon = 180 gives tileX = 4, which becomes 3.
        tileY = Math.Max(0, Math.Min(n - 1, tileY));

        return new TileCoord(tileX, tileY, zoom);
    }

    /// <summary>
    /// タイルの左上座標を緯度経度に逆変換
    /// </summary>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>緯度経度（緯度, 経度）</returns>
    public static (double lat, double lon) TileToLatLon(int tileX, int tileY, int zoom)
    {
        // Passing n (one past the last tile) is valid here and gives the right or bottom edge, as
        // GetTileBounds does.
        int n = 1 << zoom;

        // 経度: tileX / n * 360 - 180
        double lon = (tileX / (double)n) * 360.0 - 180.0;

        // 緯度: 逆メルカトル
        // y = tileY / n
        // lat = atan(sinh(π * (1 - 2 * y))) * 180 / π
        double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * tileY / (double)n))) * 180.0 / Math.PI;

        return (lat, lon);
    }

    /// <summary>
    /// タイルの境界（緯度経度）を取得
    /// </summary>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>境界（minLat, maxLat, minLon, maxLon）</returns>
    public static (double minLat, double maxLat, double minLon, double maxLon) GetTileBounds(int tileX, int tileY, int zoom)
    {
        // 左上
        var (maxLat, minLon) = TileToLatLon(tileX, tileY, zoom);

        // 右下（タイル座標+1）
        var (minLat, maxLon) = TileToLatLon(tileX + 1, tileY + 1, zoom);

        // Tile Y grows southward, so the top-left corner gives maxLat and tile+1 gives minLat.
        return (minLat, maxLat, minLon, maxLon);
    }

    /// <summary>
    /// 緯度経度がタイル内のどこに位置するか（ピクセル座標）を計算
    /// </summary>
    /// <param name="lat">緯度</param>
    /// <param name="lon">経度</param>
    /// <param name="tileX">タイルX座標</param>
    /// <param name="tileY">タイルY座標</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>タイル内のピクセル座標（0-256の範囲、浮動小数点）</returns>
    public static (double pixelX, double pixelY) LatLonToPixelInTile(double lat, double lon, int tileX, int tileY, int zoom)
    {
        int n = 1 << zoom;

        // 経度をタイル座標に変換（浮動小数点）
        double tileXExact = (lon + 180.0) / 360.0 * n;

        // 緯度をタイル座標に変換（浮動小数点）
        double latRad = lat * Math.PI / 180.0;
        // Same formula as LatLonToTile, but without flooring, so the fractional part gives the
        // pixel position.
        double tileYExact = (1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n;

        // ピクセル座標に変換（タイル内のオフセット）
        double pixelX = (tileXExact - tileX) * TileSize;
        // The result is not clamped; a point outside the given tile gives values below 0 or at or
        // above 256.
        double pixelY = (tileYExact - tileY) * TileSize;

        return (pixelX, pixelY);
    }

    /// <summary>
    /// 指定範囲をカバーするために必要なタイル座標のリストを生成
    /// </summary>
    /// <param name="minLat">最小緯度</param>
    /// <param name="maxLat">最大緯度</param>
    /// <param name="minLon">最小経度</param>
    /// <param name="maxLon">最大経度</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>必要なタイル座標のリスト</returns>
    public static List<TileCoord> GetRequiredTiles(double minLat, double maxLat, double minLon, double maxLon, int zoom)
    {
        var tiles = new List<TileCoord>();

        // 左上と右下のタイル座標を取得
        var topLeft = LatLonToTile(maxLat, minLon, zoom);
        // Top-left uses maxLat because tile Y grows southward; the loops then run from the smaller
        // X and Y values to the larger ones inclusively.
        var bottomRight = LatLonToTile(minLat, maxLon, zoom);

        // 必要なタイルをすべてリストアップ
        for (int x = topLeft.X; x <= bottomRight.X; x++)
        {
            // The tile count grows with the area: a 3x3 span of tiles gives nine requests.
            for (int y = topLeft.Y; y <= bottomRight.Y; y++)
            {
                tiles.Add(new TileCoord(x, y, zoom));
            }
        }

        return tiles;
    }

    /// <summary>
    /// 指定範囲をカバーするために必要なタイル座標のリストを生成（Bounds版）
    /// </summary>
    /// <param name="bounds">範囲</param>
    /// <param name="zoom">ズームレベル</param>
    /// <returns>必要なタイル座標のリスト</returns>
    public static List<TileCoord> GetRequiredTiles(Bounds bounds, int zoom)
    {
        return GetRequiredTiles(bounds.MinLat, bounds.MaxLat, bounds.MinLon, bounds.MaxLon, zoom);
    }

    /// <summary>デバッグ用カウンター</summary>
    private static int _tileCalcDebugCount = 0;
}
