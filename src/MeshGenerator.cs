/*
 * Turns a center latitude/longitude, a square range and a spacing into a terrain mesh.
 * GenerateGridPoints lays out a square grid of metre offsets around the center and converts each
 * offset to latitude/longitude. CreateTerrainMesh sends those points to an ElevationInterpolator
 * for heights, then hands the result to CreateMesh, which adds one vertex per point and one quad
 * per grid cell. CreateMesh needs the points in the same row-major order, width and height that
 * GenerateGridPoints returned. ValidateParameters checks inputs on its own; CreateTerrainMesh does
 * not call it.
 */
using Rhino.Geometry;

namespace GsiElevationMesh;

/// <summary>
/// メッシュ生成ロジック
/// Rhino環境に依存しない純粋なメッシュ生成
/// </summary>
public static class MeshGenerator
{
    /// <summary>
    /// グリッドポイントを生成する
    /// </summary>
    /// <param name="centerLat">中心緯度</param>
    /// <param name="centerLon">中心経度</param>
    /// <param name="range">生成範囲（m）</param>
    /// <param name="interval">点の間隔（m）</param>
    /// <returns>グリッドポイントのリスト、列数、行数</returns>
    public static (List<(double lat, double lon, double x, double y)> Points, int GridWidth, int GridHeight)
        GenerateGridPoints(double centerLat, double centerLon, double range, double interval)
    {
        var points = new List<(double lat, double lon, double x, double y)>();

        // 範囲の半分
        double halfRange = range / 2.0;

        // 点の数を計算
        int pointsX = (int)Math.Ceiling(range / interval) + 1;
        int pointsY = (int)Math.Ceiling(range / interval) + 1;

        // Rows are the outer loop and columns the inner one, so the point for (gx, gy) lands at
        // index gy * pointsX + gx, which is the layout CreateMesh indexes into.
        for (int gy = 0; gy < pointsY; gy++)
        {
            for (int gx = 0; gx < pointsX; gx++)
            {
                // 中心を原点とした相対座標（メートル）
                double xRel = -halfRange + gx * interval;
                double yRel = -halfRange + gy * interval;

                // 緯度経度に変換
                var (lat, lon) = CoordinateConverter.MetersToLatLon(xRel, yRel, centerLat, centerLon);

                points.Add((lat, lon, xRel, yRel));
            }
        }

        return (points, pointsX, pointsY);
    }

    /// <summary>
    /// グリッドポイントからメッシュを作成する
    /// </summary>
    /// <param name="points">標高付きポイントのリスト</param>
    /// <param name="gridWidth">グリッドの列数</param>
    /// <param name="gridHeight">グリッドの行数</param>
    /// <returns>作成されたメッシュ</returns>
    public static Mesh CreateMesh(List<GridPoint> points, int gridWidth, int gridHeight)
    {
        if (points == null || points.Count == 0)
            throw new ArgumentException("Points list cannot be empty", nameof(points));

        // The count check catches a list that gained or lost points between grid generation and
        // elevation lookup; without it the face indices below would point at the wrong vertices or
        // past the end of the vertex list.
        if (points.Count != gridWidth * gridHeight)
            throw new ArgumentException($"Points count ({points.Count}) does not match grid dimensions ({gridWidth} x {gridHeight} = {gridWidth * gridHeight})");

        var mesh = new Mesh();

        // 頂点を追加（GridPointのToPoint3dメソッドを使用）
        foreach (var pt in points)
        {
            mesh.Vertices.Add(pt.ToPoint3d());
        }

        // 四角形面を生成
        // グリッドを左→右、下→上に走査
        for (int gy = 0; gy < gridHeight - 1; gy++)
        {
            for (int gx = 0; gx < gridWidth - 1; gx++)
            {
                // 4つの頂点のインデックスを取得（反時計回り）
                int p0 = gy * gridWidth + gx;           // 左下
                int p1 = gy * gridWidth + gx + 1;       // 右下
                int p2 = (gy + 1) * gridWidth + gx + 1; // 右上
                int p3 = (gy + 1) * gridWidth + gx;     // 左上

                // 四角形面として追加
                mesh.Faces.AddFace(p0, p1, p2, p3);
            }
        }

        // 法線とコンパクト化
        mesh.Normals.ComputeNormals();
        mesh.Compact();

        return mesh;
    }

    /// <summary>
    /// 簡易メッシュ生成（座標と標高からメッシュを作成）
    /// </summary>
    public static Mesh CreateTerrainMesh(double centerLat, double centerLon, double range, double interval,
        ElevationInterpolator interpolator)
    {
        // グリッドポイント生成
        var (coordPoints, gridWidth, gridHeight) = GenerateGridPoints(centerLat, centerLon, range, interval);

        // 標高を取得
        var points = interpolator.GetElevations(coordPoints);

        // メッシュ作成
        var mesh = CreateMesh(points, gridWidth, gridHeight);

        return mesh;
    }

    /// <summary>
    /// パラメータ検証
    /// </summary>
    public static (bool IsValid, string? ErrorMessage) ValidateParameters(
        double latitude, double longitude, double range, double interval)
    {
        // 緯度チェック
        if (latitude < -90 || latitude > 90)
            return (false, "緯度は-90から90の範囲で指定してください。");

        // 経度チェック
        if (longitude < -180 || longitude > 180)
            return (false, "経度は-180から180の範囲で指定してください。");

        // 日本国内チェック（警告のみ）
        bool inJapan = latitude >= 20 && latitude <= 46 && longitude >= 122 && longitude <= 154;

        // 範囲チェック
        if (range <= 0)
            return (false, "範囲は正の値で指定してください。");

        if (range > 10000)
            return (false, "範囲は最大10km（10000m）までです。");

        // 間隔チェック
        if (interval <= 0)
            return (false, "間隔は正の値で指定してください。");

        if (interval < 1)
            return (false, "間隔は最小1mです。");

        if (interval > range)
            return (false, "間隔は範囲より小さい値で指定してください。");

        // 点の数チェック
        int pointsX = (int)(Math.Ceiling(range / interval) + 1);
        // The count follows the same formula as GenerateGridPoints and is squared because the grid
        // is square. Example: range 10000 and interval 10 give 1001 points per side, or 1,002,001
        // points, which the next check rejects.
        int totalPoints = pointsX * pointsX;

        if (totalPoints > 1000000)
            return (false, $"生成される点が多すぎます（{totalPoints:N0}点）。範囲を小さくするか、間隔を大きくしてください。");

        // 警告メッセージ（処理は続行）
        if (!inJapan)
            return (true, "警告: 指定された座標は日本国外の可能性があります。国土地理院のDEMデータは日本国内のみをカバーしています。");

        // A warning comes back with IsValid true and a message, so callers must test IsValid
        // rather than whether the message is null. Every error outranks the warning, because the
        // Japan result is reported only after all limits pass.
        return (true, null);
    }
}
