/*
 * Converts between latitude/longitude and flat meters around a chosen center with a simple
 * equirectangular approximation. A fixed meters-per-degree factor serves latitude, and longitude
 * is scaled by the cosine of the center latitude. That makes LatLonToMeters and MetersToLatLon
 * exact inverses of each other, and CalculateBounds and CalculateDistance are built on that pair.
 */
using System;

namespace GsiElevationMesh;

public struct Bounds
{
    public double MinLat { get; set; }
    public double MaxLat { get; set; }
    public double MinLon { get; set; }
    public double MaxLon { get; set; }

    public Bounds(double minLat, double maxLat, double minLon, double maxLon)
    {
        MinLat = minLat;
        MaxLat = maxLat;
        MinLon = minLon;
        MaxLon = maxLon;
    }

    public override string ToString()
    {
        return $"Lat: [{MinLat:F6}, {MaxLat:F6}], Lon: [{MinLon:F6}, {MaxLon:F6}]";
    }
}

public static class CoordinateConverter
{
    /// <summary>
    /// Meters per degree of latitude, treated as constant everywhere; 0.001 degrees north is 111.32
    /// m.
    /// </summary>
    private const double MetersPerDegreeLatitude = 111320.0;

    public static (double x, double y) LatLonToMeters(double lat, double lon, double centerLat, double centerLon)
    {
        double dLat = lat - centerLat;
        double dLon = lon - centerLon;

        // East offset shrinks with the cosine of the center latitude; at 35 degrees, cos is about
        // 0.819, so 0.001 degrees of longitude becomes about 91.2 m.
        double x = dLon * MetersPerDegreeLatitude * Math.Cos(centerLat * Math.PI / 180.0);
        double y = dLat * MetersPerDegreeLatitude;

        return (x, y);
    }

    /// <summary>
    /// Undoes LatLonToMeters with the same constant and the same cosine, so a round trip returns
    /// the input up to rounding.
    /// </summary>
    public static (double lat, double lon) MetersToLatLon(double x, double y, double centerLat, double centerLon)
    {
        double lat = centerLat + y / MetersPerDegreeLatitude;
        double metersPerDegreeLon = MetersPerDegreeLatitude * Math.Cos(centerLat * Math.PI / 180.0);
        double lon = centerLon + x / metersPerDegreeLon;

        return (lat, lon);
    }

    /// <summary>
    /// rangeMeters is the full side of a square centered on the point; 1000 m at the equator gives
    /// latitudes of center plus or minus about 0.004492 degrees.
    /// </summary>
    public static Bounds CalculateBounds(double centerLat, double centerLon, double rangeMeters)
    {
        double halfRange = rangeMeters / 2.0;

        double minLat = MetersToLatLon(0, -halfRange, centerLat, centerLon).lat;
        double maxLat = MetersToLatLon(0, halfRange, centerLat, centerLon).lat;
        double minLon = MetersToLatLon(-halfRange, 0, centerLat, centerLon).lon;
        double maxLon = MetersToLatLon(halfRange, 0, centerLat, centerLon).lon;

        return new Bounds(minLat, maxLat, minLon, maxLon);
    }

    public static double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
    {
        // Projects both points around their mean latitude, with lon1 as the longitude origin, and
        // takes the flat Euclidean distance; two points 0.01 degrees apart in latitude give 1113.2
        // m.
        double midLat = (lat1 + lat2) / 2.0;
        var (x1, y1) = LatLonToMeters(lat1, lon1, midLat, lon1);
        var (x2, y2) = LatLonToMeters(lat2, lon2, midLat, lon1);
        return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
    }
}
