/*
 * Turns contour line features into 3D polylines in the same local metric frame that LatLonToMeters
 * builds around a center point. Each vertex keeps its projected x and y and takes the feature's
 * altitude as z, so every curve is flat and open. Features can first be narrowed by altitude
 * interval or by contour type; both filters end in GenerateContours, which drops any feature that
 * cannot be built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GsiElevationMesh;

public class ContourGenerator
{
    private readonly double _centerLat;
    private readonly double _centerLon;

    public ContourGenerator(double centerLat, double centerLon)
    {
        _centerLat = centerLat;
        _centerLon = centerLon;
    }

    /// <summary>
    /// Features that return null are skipped, so the output count can be lower than the input
    /// count.
    /// </summary>
    public List<PolylineCurve> GenerateContours(IEnumerable<ContourFeature> contours)
    {
        var curves = new List<PolylineCurve>();

        foreach (var contour in contours)
        {
            var curve = CreateContourPolyline(contour);
            if (curve != null)
            {
                curves.Add(curve);
            }
        }

        return curves;
    }

    public List<PolylineCurve> GenerateContoursAtInterval(IEnumerable<ContourFeature> contours, double interval)
    {
        var filtered = FilterByInterval(contours, interval);
        return GenerateContours(filtered);
    }

    /// <summary>
    /// Keeps a contour when its altitude lies within tolerance of a whole multiple of interval.
    /// With an interval of zero every division gives infinity or NaN, the difference is NaN, and no
    /// contour is kept.
    /// </summary>
    public static List<ContourFeature> FilterByInterval(IEnumerable<ContourFeature> contours, double interval)
    {
        var filtered = new List<ContourFeature>();
        foreach (var contour in contours)
        {
            double altitude = contour.Altitude;
            // Nearest multiple of interval. For interval 10 and altitude 49.95, the ratio 4.995
            // rounds to 5, giving 50 and a difference of 0.05, so the contour is kept. Math.Round
            // rounds halves to even, so altitude 45 gives 4.5, then 4, then 40, a difference of 5,
            // and it is dropped.
            double remainder = Math.Round(altitude / interval) * interval;
            double difference = Math.Abs(altitude - remainder);
            // Never tighter than 0.1, and widens to 1% for large intervals; an interval of 50
            // allows 0.5.
            double tolerance = Math.Max(0.1, interval * 0.01);

            if (difference <= tolerance)
            {
                filtered.Add(contour);
            }
        }
        return filtered;
    }

    /// <summary>
    /// Matching uses ContourType's default equality; types not listed are dropped before any
    /// geometry is built.
    /// </summary>
    public List<PolylineCurve> GenerateByType(IEnumerable<ContourFeature> contours, IEnumerable<ContourType> types)
    {
        var typeSet = new HashSet<ContourType>(types);
        var filtered = new List<ContourFeature>();

        foreach (var contour in contours)
        {
            if (typeSet.Contains(contour.ContourType))
            {
                filtered.Add(contour);
            }
        }

        return GenerateContours(filtered);
    }

    /// <summary>
    /// Needs at least two coordinates; fewer gives null, not a degenerate curve.
    /// </summary>
    private PolylineCurve? CreateContourPolyline(ContourFeature contour)
    {
        if (contour == null || contour.Coordinates == null || contour.Coordinates.Count < 2)
        {
            return null;
        }

        try
        {
            var points = new List<Point3d>(contour.Coordinates.Count);

            foreach (var (lat, lon) in contour.Coordinates)
            {
                var (x, y) = CoordinateConverter.LatLonToMeters(lat, lon, _centerLat, _centerLon);
                // The curve is left open; nothing appends the first point, unlike building rings.
                points.Add(new Point3d(x, y, contour.Altitude));
            }

            if (points.Count < 2)
            {
                return null;
            }

            return new Polyline(points).ToPolylineCurve();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to create contour polyline for {contour.Id}: {ex.Message}");
            return null;
        }
    }
}
