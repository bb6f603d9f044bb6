/*
 * Turns building footprints into solids seated on the terrain, or into flat outlines. For each
 * feature the outer ring is projected from latitude and longitude into meters around the stored
 * center, and the terrain under every vertex is sampled through the ElevationInterpolator. The
 * whole ring is then lifted to the highest sample so the footprint is flat. CreateBuildingBrep
 * closes, orients and extrudes that ring into a capped Brep, while GenerateFootprints stops at the
 * closed curve. Elevation tiles must already sit in the interpolator's cache, or every sample
 * comes back as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GsiElevationMesh;

public class BuildingGenerator
{
    /// <summary>
    /// Only GetElevation is used; it reads cached tiles, so the cache has to be filled before any
    /// generation call.
    /// </summary>
    private readonly ElevationInterpolator _interpolator;
    /// <summary>
    /// Origin of the local metric frame: every vertex goes through LatLonToMeters with this center,
    /// so x and y are meters east and north of it.
    /// </summary>
    private readonly double _centerLat;
    private readonly double _centerLon;

    /// <summary>
    /// Extrusion height in model units, used whenever a call passes no overrideHeight.
    /// </summary>
    public double DefaultHeight { get; set; } = 10.0;

    public BuildingGenerator(ElevationInterpolator interpolator, double centerLat, double centerLon)
    {
        _interpolator = interpolator ?? throw new ArgumentNullException(nameof(interpolator));
        _centerLat = centerLat;
        _centerLon = centerLon;
    }

    /// <summary>
    /// One height serves every building in the call; for example, passing 25 makes each solid 25
    /// tall whatever DefaultHeight holds. Features that yield no Brep are dropped silently, so the
    /// result can be shorter than the input and its indices do not line up with it.
    /// </summary>
    public List<Brep> GenerateBuildings(IEnumerable<BuildingFeature> buildings, double? overrideHeight = null)
    {
        var breps = new List<Brep>();

        double height = overrideHeight ?? DefaultHeight;

        foreach (var building in buildings)
        {
            var brep = CreateBuildingBrep(building, height);
            if (brep != null)
            {
                breps.Add(brep);
            }
        }

        return breps;
    }

    /// <summary>
    /// Returns null instead of throwing for any feature that cannot become a valid solid, so one
    /// bad footprint never stops the batch.
    /// </summary>
    private Brep? CreateBuildingBrep(BuildingFeature building, double height)
    {
        if (building == null || building.Rings == null || building.Rings.Count == 0)
        {
            return null;
        }

        // Only the first ring is used; any further rings on the feature are ignored.
        var ring = building.Rings[0];
        if (ring.Count < 3)
        {
            return null;
        }

        try
        {
            var points = new List<Point3d>();
            // Starts below any real elevation so the first sample always replaces it.
            double maxElevation = double.MinValue;

            foreach (var (lat, lon) in ring)
            {
                var (x, y) = CoordinateConverter.LatLonToMeters(lat, lon, _centerLat, _centerLon);
                double elevation = _interpolator.GetElevation(lat, lon);
                if (elevation > maxElevation)
                {
                    maxElevation = elevation;
                }
                points.Add(new Point3d(x, y, elevation));
            }

            // Guards the case where the sampled elevations leave the maximum non-finite, or never
            // raise it because every one is NaN; the building then sits at zero.
            if (double.IsInfinity(maxElevation) || double.IsNaN(maxElevation) || maxElevation == double.MinValue)
            {
                maxElevation = 0;
            }

            // Every vertex is moved to the single highest elevation so the base is planar; with
            // samples of 12.3, 14.8 and 13.1 the whole ring sits at 14.8.
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                points[i] = new Point3d(p.X, p.Y, maxElevation);
            }

            // Polyline only yields a closed curve when the last point repeats the first, and
            // Extrusion.Create needs a closed profile.
            if (!IsClosed(points))
            {
                points.Add(points[0]);
            }

            var polyline = new Polyline(points).ToPolylineCurve();
            if (polyline == null || !polyline.IsClosed)
            {
                return null;
            }

            // Reversing clockwise rings makes every footprint counterclockwise when seen from
            // above, so all extrusions start from the same winding whatever order the source
            // vertices came in.
            if (polyline.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
            {
                polyline.Reverse();
            }

            // The true argument caps both ends, so the result is a closed solid rather than an
            // open tube.
            var extrusion = Extrusion.Create(polyline, height, true);
            if (extrusion == null)
            {
                return null;
            }

            var brep = extrusion.ToBrep();
            // Invalid Breps are discarded here rather than handed on to callers.
            if (brep == null || !brep.IsValid)
            {
                return null;
            }

            return brep;
        }
        catch (Exception ex)
        {
            // Exceptions from projection, sampling or geometry are logged with the feature id and
            // turned into null, matching the other skip paths.
            Console.WriteLine($"[ERROR] Failed to create building brep for {building.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// First and last points within 0.001 of each other (local meters) count as the same point,
    /// which keeps a near-duplicate closing vertex from being added.
    /// </summary>
    private static bool IsClosed(List<Point3d> points)
    {
        if (points.Count < 2) return false;
        var first = points[0];
        var last = points[points.Count - 1];
        return first.DistanceTo(last) < 0.001;
    }

    /// <summary>
    /// Type names match without regard to case, and duplicates in buildingTypes collapse in the
    /// set; features whose BuildingType is null never match.
    /// </summary>
    public List<Brep> GenerateByType(IEnumerable<BuildingFeature> buildings, IEnumerable<string> buildingTypes, double? overrideHeight = null)
    {
        var typeSet = new HashSet<string>(buildingTypes, StringComparer.OrdinalIgnoreCase);
        var filtered = new List<BuildingFeature>();

        foreach (var building in buildings)
        {
            if (building.BuildingType != null && typeSet.Contains(building.BuildingType))
            {
                filtered.Add(building);
            }
        }

        return GenerateBuildings(filtered, overrideHeight);
    }

    /// <summary>
    /// Repeats the projection, sampling and flattening of CreateBuildingBrep but returns the closed
    /// outline at the highest sampled elevation, without orienting or extruding it; a change to one
    /// pipeline needs the same change in the other.
    /// </summary>
    public List<PolylineCurve> GenerateFootprints(IEnumerable<BuildingFeature> buildings)
    {
        var curves = new List<PolylineCurve>();

        foreach (var building in buildings)
        {
            if (building == null || building.Rings == null || building.Rings.Count == 0)
            {
                continue;
            }

            var ring = building.Rings[0];
            if (ring.Count < 3)
            {
                continue;
            }

            try
            {
                var points = new List<Point3d>();
                double maxElevation = double.MinValue;

                foreach (var (lat, lon) in ring)
                {
                    var (x, y) = CoordinateConverter.LatLonToMeters(lat, lon, _centerLat, _centerLon);
                    double elevation = _interpolator.GetElevation(lat, lon);
                    if (elevation > maxElevation)
                    {
                        maxElevation = elevation;
                    }
                    points.Add(new Point3d(x, y, elevation));
                }

                // Same guard as in CreateBuildingBrep: a non-finite maximum, or one never raised,
                // puts the outline at zero.
                if (double.IsInfinity(maxElevation) || double.IsNaN(maxElevation) || maxElevation == double.MinValue)
                {
                    maxElevation = 0;
                }

                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    points[i] = new Point3d(p.X, p.Y, maxElevation);
                }

                if (!IsClosed(points))
                {
                    points.Add(points[0]);
                }

                var polyline = new Polyline(points).ToPolylineCurve();
                // Curves that fail to close are skipped without any log line, unlike exceptions.
                if (polyline != null && polyline.IsClosed)
                {
                    curves.Add(polyline);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to create building footprint for {building.Id}: {ex.Message}");
            }
        }

        return curves;
    }
}
