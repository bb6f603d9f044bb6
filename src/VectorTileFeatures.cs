namespace GsiElevationMesh;

/// <summary>
/// 道路特徴量を表すクラス
/// </summary>
public class RoadFeature
{
    /// <summary>フィーチャーID</summary>
    public string? Id { get; set; }

    /// <summary>道路種類（kubun1属性の値）</summary>
    public string? RoadType { get; set; }

    /// <summary>道路名称</summary>
    public string? Name { get; set; }

    /// <summary>座標リスト（緯度, 経度）</summary>
    public List<(double lat, double lon)> Coordinates { get; set; }

    /// <summary>端部であるかどうか</summary>
    /// <remarks>True only when the feature came from the RdEdg layer.</remarks>
    public bool IsEdge { get; set; }

    public RoadFeature()
    {
        // Coordinates starts out empty rather than null; RoadGenerator still checks for null
        // because the setter allows it.
        Coordinates = new List<(double, double)>();
    }
}

/// <summary>
/// 等高線特徴量を表すクラス
/// </summary>
public class ContourFeature
{
    /// <summary>フィーチャーID</summary>
    public string? Id { get; set; }

    /// <summary>標高（メートル）</summary>
    public double Altitude { get; set; }

    /// <summary>図式コード</summary>
    public string? FtCode { get; set; }

    /// <summary>種類</summary>
    public ContourType ContourType { get; set; }

    /// <summary>座標リスト（緯度, 経度）</summary>
    public List<(double lat, double lon)> Coordinates { get; set; }

    public ContourFeature()
    {
        Coordinates = new List<(double, double)>();
    }
}

/// <summary>
/// 建物特徴量を表すクラス
/// </summary>
public class BuildingFeature
{
    /// <summary>フィーチャーID</summary>
    public string? Id { get; set; }

    /// <summary>建物種別</summary>
    public string? BuildingType { get; set; }

    /// <summary>建物名称</summary>
    public string? Name { get; set; }

    /// <summary>ポリゴンの頂点リスト（緯度, 経度）のリストのリスト（ポリゴンリング）</summary>
    /// <remarks>
    /// Each ring has at least 3 points, and there is at least one ring once the building is
    /// added by the parser.
    /// </remarks>
    public List<List<(double lat, double lon)>> Rings { get; set; }

    public BuildingFeature()
    {
        // Each inner list is one polygon ring; the order of the rings is kept as it was filled.
        Rings = new List<List<(double, double)>>();
    }
}

/// <summary>
/// 解析されたベクトルタイルを表すクラス
/// </summary>
public class ParsedVectorTile
{
    /// <summary>道路リスト</summary>
    public List<RoadFeature> Roads { get; set; }

    /// <summary>建物リスト</summary>
    public List<BuildingFeature> Buildings { get; set; }

    /// <summary>等高線リスト</summary>
    public List<ContourFeature> Contours { get; set; }

    /// <summary>タイル座標</summary>
    public TileCoord Coord { get; set; }

    public ParsedVectorTile()
    {
        // All three lists start out empty, so a tile with no features of a kind can be iterated
        // without null checks.
        Roads = new List<RoadFeature>();
        Buildings = new List<BuildingFeature>();
        Contours = new List<ContourFeature>();
    }
}
