/*
 * Cuts a terrain mesh with horizontal planes at multiples of an elevation interval and turns the
 * resulting curves into polylines. GenerateContours returns an empty list, with a console message,
 * for a null or invalid mesh, for a height span that holds no multiple of the interval, or when
 * RhinoCommon throws. Its output is meant to be passed to ConvertToPolylines.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace GsiElevationMesh
{
    public static class MeshContourGenerator
    {
        public const double MinInterval = 0.5;
        public const double MaxInterval = 500.0;

        public static List<Curve> GenerateContours(Mesh terrainMesh, double interval)
        {
            var result = new List<Curve>();
            
            if (terrainMesh == null || !terrainMesh.IsValid)
            {
                Console.WriteLine("[WARN] Invalid or null mesh provided to MeshContourGenerator");
                return result;
            }

            // Clamps the interval into [0.5, 500] before any use, so 0.2 becomes 0.5 and 1000
            // becomes 500.
            interval = Math.Max(MinInterval, Math.Min(MaxInterval, interval));

            var bbox = terrainMesh.GetBoundingBox(false);
            double minZ = bbox.Min.Z;
            double maxZ = bbox.Max.Z;

            // If no multiple of the interval lies within the mesh's height span, no contours are
            // made and the list is empty.
            if (Math.Ceiling(minZ / interval) * interval > maxZ)
            {
                Console.WriteLine($"[WARN] Elevation range ({minZ:F2}m to {maxZ:F2}m) holds no multiple of interval ({interval}m)");
                return result;
            }

            // Start and end are snapped outward to multiples of the interval. For example, with
            // minZ 12.3, maxZ 47.8 and interval 10, the planes run at 10, 20, 30, 40 and 50, and
            // those at 10 and 50 miss the mesh.
            double startZ = Math.Floor(minZ / interval) * interval;
            double endZ = Math.Ceiling(maxZ / interval) * interval;

            Console.WriteLine($"[INFO] Mesh elevation range: {minZ:F2}m to {maxZ:F2}m");
            Console.WriteLine($"[INFO] Contour range: {startZ:F2}m to {endZ:F2}m (interval: {interval}m)");

            var startPoint = new Point3d(0, 0, startZ);
            var endPoint = new Point3d(0, 0, endZ);

            try
            {
                // Contour planes are perpendicular to the line from startPoint to endPoint, which
                // is vertical here, so the points' X and Y do not matter; 0.001 is the
                // intersection tolerance passed.
                var contourCurves = Mesh.CreateContourCurves(terrainMesh, startPoint, endPoint, interval, 0.001);
                
                if (contourCurves != null && contourCurves.Length > 0)
                {
                    result.AddRange(contourCurves);
                    Console.WriteLine($"[INFO] Generated {contourCurves.Length} contour curves");
                }
                else
                {
                    Console.WriteLine("[WARN] No contour curves generated");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to generate contours: {ex.Message}");
            }

            return result;
        }

        public static List<PolylineCurve> ConvertToPolylines(IEnumerable<Curve> curves, double tolerance = 0.1)
        {
            var result = new List<PolylineCurve>();

            foreach (var curve in curves)
            {
                if (curve == null) continue;

                // Curves that are already PolylineCurve objects are added as the same object, not
                // as a copy.
                if (curve is PolylineCurve polyline)
                {
                    result.Add(polyline);
                    continue;
                }

                // Other curves are approximated within the given tolerance, which is 0.1 by
                // default and in the curve's units, with zeros passed for angle tolerance and
                // minimum and maximum segment length.
                var converted = curve.ToPolyline(tolerance, 0, 0, 0);
                // Curves that fail conversion or do not yield a single polyline are dropped
                // without a message, so the result can be shorter than the input.
                if (converted != null && converted.TryGetPolyline(out var polylineTemp))
                {
                    result.Add(polylineTemp.ToPolylineCurve());
                }
            }

            return result;
        }
    }
}
