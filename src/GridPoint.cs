/*
 * Mutable X/Y/Z value type that converts to a RhinoCommon Point3d and prints its coordinates to
 * two decimals, such as (1.00, 2.50, 3.00).
 */
using Rhino.Geometry;

namespace GsiElevationMesh
{
    public struct GridPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public GridPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d ToPoint3d() => new Point3d(X, Y, Z);

        public override string ToString() => $"({X:F2}, {Y:F2}, {Z:F2})";
    }
}
