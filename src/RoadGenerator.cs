/*
 * Converts road features from latitude/longitude into 3D polylines in the terrain's metre frame.
 * Each coordinate goes through CoordinateConverter.LatLonToMeters around the center given to the
 * constructor, takes its height from the shared ElevationInterpolator, and is raised by
 * ElevationOffset. GenerateRoads runs this for each road and drops any road that yields no curve.
 * GenerateCenterlines, GenerateEdges and GenerateByType only filter the input before calling
 * GenerateRoads.
 */
using Rhino.Geometry;

namespace GsiElevationMesh;

/// <summary>
/// 道路ポリラインを生成するクラス
/// </summary>
public class RoadGenerator
{
    private readonly ElevationInterpolator _interpolator;
    private readonly double _centerLat;
    private readonly double _centerLon;

    /// <summary>
    /// 道路を地形より上に持ち上げるためのオフセット（メートル）
    /// </summary>
    public double ElevationOffset { get; set; } = 0.1;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="interpolator">標高補間器</param>
    /// <param name="centerLat">中心緯度</param>
    /// <param name="centerLon">中心経度</param>
    public RoadGenerator(ElevationInterpolator interpolator, double centerLat, double centerLon)
    {
        // The interpolator is required because every point needs a height. The center is stored so
        // that every road is placed relative to the same origin.
        _interpolator = interpolator ?? throw new ArgumentNullException(nameof(interpolator));
        _centerLat = centerLat;
        _centerLon = centerLon;
    }

    /// <summary>
    /// 道路特徴量のリストからポリラインカーブを生成する
    /// </summary>
    /// <param name="roads">道路特徴量のリスト</param>
    /// <returns>生成されたPolylineCurveのリスト</returns>
    public List<PolylineCurve> GenerateRoads(IEnumerable<RoadFeature> roads)
    {
        var curves = new List<PolylineCurve>();

        foreach (var road in roads)
        {
            var curve = CreateRoadPolyline(road);
            if (curve != null)
            {
                curves.Add(curve);
            }
        }

        return curves;
    }

    /// <summary>
    /// 個別の道路特徴量からポリラインを作成
    /// </summary>
    private PolylineCurve? CreateRoadPolyline(RoadFeature road)
    {
        // A polyline needs at least two coordinates, so a null road, null coordinates or a shorter
        // list gives null without an error.
        if (road == null || road.Coordinates == null || road.Coordinates.Count < 2)
        {
            return null;
        }

        try
        {
            // 緯度経度座標を平面座標に変換し、標高を適用
            var points = ApplyElevationToCoordinates(road.Coordinates);

            if (points.Count < 2)
            {
                return null;
            }

            // PolylineCurveを作成
            var polyline = new Polyline(points);
            return polyline.ToPolylineCurve();
        }
        catch (Exception ex)
        {
            // Any exception from conversion or elevation lookup is logged and turned into null, so
            // one failing road drops out while GenerateRoads goes on with the rest.
            Console.WriteLine($"[ERROR] Failed to create road polyline for {road.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 緯度経度座標に標高を適用して平面座標に変換
    /// </summary>
    /// <param name="coords">緯度経度座標のリスト</param>
    /// <returns>標高付きポイントのリスト</returns>
    private List<Point3d> ApplyElevationToCoordinates(List<(double lat, double lon)> coords)
    {
        var points = new List<Point3d>(coords.Count);

        foreach (var (lat, lon) in coords)
        {
            // 緯度経度を平面座標に変換
            var (x, y) = CoordinateConverter.LatLonToMeters(lat, lon, _centerLat, _centerLon);

            // 標高を補間取得
            double z = _interpolator.GetElevation(lat, lon);

            // オフセットを追加（道路を地形より上に）
            z += ElevationOffset;

            // ElevationOffset is read for every point, so changing it affects only later calls.
            // With the default 0.1, a terrain height of 12.0 becomes z = 12.1.
            points.Add(new Point3d(x, y, z));
        }

        return points;
    }

    /// <summary>
    /// 道路をタイプでフィルタリングして生成
    /// </summary>
    /// <param name="roads">道路特徴量のリスト</param>
    /// <returns>道路中心線のポリラインカーブリスト</returns>
    public List<PolylineCurve> GenerateCenterlines(IEnumerable<RoadFeature> roads)
    {
        var centerlines = roads.Where(r => !r.IsEdge).ToList();
        return GenerateRoads(centerlines);
    }

    /// <summary>
    /// 道路端をタイプでフィルタリングして生成
    /// </summary>
    /// <param name="roads">道路特徴量のリスト</param>
    /// <returns>道路端のポリラインカーブリスト</returns>
    public List<PolylineCurve> GenerateEdges(IEnumerable<RoadFeature> roads)
    {
        var edges = roads.Where(r => r.IsEdge).ToList();
        return GenerateRoads(edges);
    }

    /// <summary>
    /// 道路を種類でフィルタリングして生成
    /// </summary>
    /// <param name="roads">道路特徴量のリスト</param>
    /// <param name="roadTypes">生成する道路種類（kubun1属性値）</param>
    /// <returns>指定種類の道路ポリラインカーブリスト</returns>
    public List<PolylineCurve> GenerateByType(IEnumerable<RoadFeature> roads, IEnumerable<string> roadTypes)
    {
        // Road types match case-insensitively, so the type "Highway" keeps a road typed "highway".
        // A road whose RoadType is null is never included.
        var typeSet = new HashSet<string>(roadTypes, StringComparer.OrdinalIgnoreCase);
        var filtered = roads.Where(r => r.RoadType != null && typeSet.Contains(r.RoadType)).ToList();
        return GenerateRoads(filtered);
    }
}
