using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace GsiElevationMesh
{
    /// <summary>
    /// Handles clipping of 3D geometry (curves and Breps) to specific boundaries
    /// </summary>
    public static class GeometryClipper
    {
        /// <summary>
        /// Clip polyline curves to a rectangular boundary
        /// </summary>
        /// <param name="curves">Input curves to clip</param>
        /// <param name="halfRange">Half the size of the clipping boundary</param>
        /// <returns>List of clipped curves</returns>
        public static List<PolylineCurve> ClipCurvesToBounds(List<PolylineCurve> curves, double halfRange)
        {
            var clippedCurves = new List<PolylineCurve>();
            
            // Create boundary box for clipping
            var clipBox = CreateClipBox(halfRange);
            
            foreach (var curve in curves)
            {
                if (curve == null) continue;
                
                // A single input curve can come back as several pieces when it leaves and
                // re-enters the square, so results are appended rather than mapped one to one.
                var clippedParts = ClipCurveToBounds(curve, clipBox, halfRange);
                if (clippedParts != null && clippedParts.Count > 0)
                {
                    clippedCurves.AddRange(clippedParts);
                }
            }
            
            return clippedCurves;
        }

        /// <summary>
        /// Clip a single curve to boundary using polyline intersection
        /// </summary>
        private static List<PolylineCurve> ClipCurveToBounds(PolylineCurve curve, BoundingBox clipBox, double halfRange)
        {
            var result = new List<PolylineCurve>();
            
            // Quick bounding box check
            var curveBbox = curve.GetBoundingBox(false);
            // The bounding box tests are inclusive at the edge, so a curve touching the boundary
            // exactly counts as inside and is returned as the same instance, not a copy.
            if (IsCompletelyInside(curveBbox, halfRange))
            {
                result.Add(curve);
                return result;
            }
            
            if (IsCompletelyOutside(curveBbox, halfRange))
            {
                return result; // Empty result
            }
            
            // For partial intersections, use a simple line-box clipping approach
            // A curve that cannot be read as a polyline is dropped entirely, even though its
            // bounding box overlaps the square.
            if (!curve.TryGetPolyline(out var polyline))
                return result;
            
            var clippedPoints = new List<Point3d>();
            
            for (int i = 0; i < polyline.Count; i++)
            {
                var pt = polyline[i];
                
                // If point is inside bounds, add it
                if (IsPointInBounds(pt, halfRange))
                {
                    // Check if we need to add intersection point with boundary
                    if (clippedPoints.Count == 0 && i > 0)
                    {
                        var prevPt = polyline[i - 1];
                        if (!IsPointInBounds(prevPt, halfRange))
                        {
                            var intersection = GetBoundaryIntersection(prevPt, pt, halfRange);
                            if (intersection.HasValue)
                            {
                                clippedPoints.Add(intersection.Value);
                            }
                        }
                    }
                    
                    clippedPoints.Add(pt);
                }
                else
                {
                    // Point is outside, check if previous point was inside
                    if (clippedPoints.Count > 0)
                    {
                        var prevPt = polyline[i - 1];
                        // Arguments are passed as (outside, inside) here too, because
                        // GetBoundaryIntersection measures t from the outside point.
                        var intersection = GetBoundaryIntersection(pt, prevPt, halfRange);
                        if (intersection.HasValue)
                        {
                            clippedPoints.Add(intersection.Value);
                        }
                        
                        // Create curve from accumulated points
                        if (clippedPoints.Count >= 2)
                        {
                            var newPolyline = new Polyline(clippedPoints);
                            result.Add(newPolyline.ToPolylineCurve());
                        }
                        
                        // Clearing starts a fresh piece, so a curve crossing the square twice
                        // yields two separate polylines.
                        clippedPoints.Clear();
                    }
                    else if (i > 0)
                    {
                        // Both ends lie outside, but the segment can still pass through the
                        // square; it does when the middle of its entry and exit points is inside.
                        var entry = GetBoundaryIntersection(polyline[i - 1], pt, halfRange);
                        var exit = GetBoundaryIntersection(pt, polyline[i - 1], halfRange);
                        if (entry.HasValue && exit.HasValue && IsPointInBounds(new Point3d(
                                (entry.Value.X + exit.Value.X) / 2.0, (entry.Value.Y + exit.Value.Y) / 2.0, 0), halfRange))
                        {
                            result.Add(new Polyline(new[] { entry.Value, exit.Value }).ToPolylineCurve());
                        }
                    }
                }
            }
            
            // Handle final segment
            if (clippedPoints.Count >= 2)
            {
                var newPolyline = new Polyline(clippedPoints);
                result.Add(newPolyline.ToPolylineCurve());
            }
            
            return result;
        }

        /// <summary>
        /// Filter Brep objects to only include those within bounds according to the clip mode
        /// </summary>
        /// <param name="breps">Input Breps</param>
        /// <param name="halfRange">Half the size of the clipping boundary</param>
        /// <param name="clipMode">How to determine if a Brep should be included</param>
        /// <returns>List of filtered Breps</returns>
        public static List<Brep> FilterBrepsInBounds(List<Brep> breps, double halfRange, BrepClipMode clipMode = BrepClipMode.CentroidInside)
        {
            var filteredBreps = new List<Brep>();
            
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                
                bool shouldInclude = false;
                
                switch (clipMode)
                {
                    // Centroid mode uses the bounding box centre, so a building straddling the
                    // edge is kept or dropped whole depending on which side that centre falls.
                    case BrepClipMode.CentroidInside:
                        var centroid = GetBrepCentroid(brep);
                        shouldInclude = IsPointInBounds(centroid, halfRange);
                        break;
                        
                    case BrepClipMode.AnyPartInside:
                        var bbox = brep.GetBoundingBox(false);
                        // Bounding box overlap only: a Brep can be kept even when its actual
                        // surface misses the square near a corner.
                        shouldInclude = !IsCompletelyOutside(bbox, halfRange);
                        break;
                        
                    case BrepClipMode.CompletelyInside:
                        var bbox2 = brep.GetBoundingBox(false);
                        shouldInclude = IsCompletelyInside(bbox2, halfRange);
                        break;
                }
                
                if (shouldInclude)
                {
                    filteredBreps.Add(brep);
                }
            }
            
            return filteredBreps;
        }

        /// <summary>
        /// Clip Brep objects using boolean intersection (for advanced use)
        /// </summary>
        public static List<Brep> ClipBrepsToBounds(List<Brep> breps, double halfRange)
        {
            var clippedBreps = new List<Brep>();
            
            // Create clipping box as a Brep
            var clipBrep = CreateClipBrep(halfRange);
            
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                
                // Quick check first
                var bbox = brep.GetBoundingBox(false);
                if (IsCompletelyInside(bbox, halfRange))
                {
                    clippedBreps.Add(brep);
                }
                else if (!IsCompletelyOutside(bbox, halfRange))
                {
                    // Try boolean intersection (might fail for complex cases)
                    try
                    {
                        // 0.001 is the boolean tolerance in model units. The clip box spans Z from
                        // -10000 to 10000, so only X and Y limit the result.
                        // A null result means the intersection failed, so it takes the fallback too.
                        var intersections = Brep.CreateBooleanIntersection(brep, clipBrep, 0.001) ?? throw new InvalidOperationException("Boolean intersection failed");
                        if (intersections != null && intersections.Length > 0)
                        {
                            foreach (var intersection in intersections)
                            {
                                if (intersection != null && intersection.IsValid)
                                {
                                    clippedBreps.Add(intersection);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // If boolean intersection fails, use centroid method as fallback
                        var centroid = GetBrepCentroid(brep);
                        if (IsPointInBounds(centroid, halfRange))
                        {
                            clippedBreps.Add(brep);
                        }
                    }
                }
            }
            
            return clippedBreps;
        }

        #region Helper Methods

        private static BoundingBox CreateClipBox(double halfRange)
        {
            // Z is set to ±10000 so the box behaves like an infinite vertical prism for terrain
            // heights inside that range.
            return new BoundingBox(
                new Point3d(-halfRange, -halfRange, -10000),
                new Point3d(halfRange, halfRange, 10000)
            );
        }

        private static Brep CreateClipBrep(double halfRange)
        {
            var box = new Box(
                Plane.WorldXY,
                new Interval(-halfRange, halfRange),
                new Interval(-halfRange, halfRange),
                new Interval(-10000, 10000)
            );
            return box.ToBrep();
        }

        private static bool IsPointInBounds(Point3d pt, double halfRange)
        {
            // Z is ignored, matching the vertical-prism clip region. The test is inclusive, so a
            // point exactly on the boundary is inside.
            return Math.Abs(pt.X) <= halfRange && Math.Abs(pt.Y) <= halfRange;
        }

        private static bool IsCompletelyInside(BoundingBox bbox, double halfRange)
        {
            return bbox.Min.X >= -halfRange && bbox.Max.X <= halfRange &&
                   bbox.Min.Y >= -halfRange && bbox.Max.Y <= halfRange;
        }

        private static bool IsCompletelyOutside(BoundingBox bbox, double halfRange)
        {
            // Strict comparisons mean a box only touching an edge is not outside and goes on to
            // the partial path.
            return bbox.Max.X < -halfRange || bbox.Min.X > halfRange ||
                   bbox.Max.Y < -halfRange || bbox.Min.Y > halfRange;
        }

        /// <summary>
        /// Get intersection point with boundary box edges
        /// </summary>
        private static Point3d? GetBoundaryIntersection(Point3d outside, Point3d inside, double halfRange)
        {
            // Direction vector
            double dx = inside.X - outside.X;
            double dy = inside.Y - outside.Y;
            double dz = inside.Z - outside.Z;
            
            // t runs from 0 at the outside point to 1 at the inside point. The outside point lies
            // beyond at least one side, so some boundary test raises t above 0.
            double t = 0.0; // Parameter for intersection
            
            // Check intersections with each boundary plane
            if (outside.X < -halfRange && dx != 0)
            {
                double t_test = (-halfRange - outside.X) / dx;
                // Taking the largest t gives the last boundary plane crossed, the point where the
                // segment actually enters the square. Example: halfRange 10, outside (-20, -30),
                // inside (0, 0) crosses y = -10 at t = 0.67 and point (-6.67, -10).
                if (t_test >= 0 && t_test <= 1) t = Math.Max(t, t_test);
            }
            
            if (outside.X > halfRange && dx != 0)
            {
                double t_test = (halfRange - outside.X) / dx;
                if (t_test >= 0 && t_test <= 1) t = Math.Max(t, t_test);
            }
            
            if (outside.Y < -halfRange && dy != 0)
            {
                double t_test = (-halfRange - outside.Y) / dy;
                if (t_test >= 0 && t_test <= 1) t = Math.Max(t, t_test);
            }
            
            if (outside.Y > halfRange && dy != 0)
            {
                double t_test = (halfRange - outside.Y) / dy;
                if (t_test >= 0 && t_test <= 1) t = Math.Max(t, t_test);
            }
            
            // A crossing exactly at the inside point (t = 1) returns null, so no duplicate vertex
            // is added. Z is interpolated linearly along the same t.
            if (t < 1.0)
            {
                return new Point3d(
                    outside.X + dx * t,
                    outside.Y + dy * t,
                    outside.Z + dz * t
                );
            }
            
            return null;
        }

        private static Point3d GetBrepCentroid(Brep brep)
        {
            // This is the bounding box centre, not the mass centroid; for L-shaped or hollow
            // footprints it can lie outside the solid.
            var bbox = brep.GetBoundingBox(false);
            return new Point3d(
                (bbox.Min.X + bbox.Max.X) / 2.0,
                (bbox.Min.Y + bbox.Max.Y) / 2.0,
                (bbox.Min.Z + bbox.Max.Z) / 2.0
            );
        }

        #endregion
    }
}
