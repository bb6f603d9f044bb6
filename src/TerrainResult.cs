/*
 * Holds one terrain result: a mesh, plus road and contour polylines and building Breps, whose
 * lists start empty so callers can add to them without null checks.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GsiElevationMesh
{
    /// <summary>
    /// Container for all processed terrain data
    /// </summary>
    public class TerrainResult
    {
        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns it.
        /// </summary>
        public Mesh TerrainMesh { get; set; }
        public List<PolylineCurve> Roads { get; set; }
        public List<Brep> Buildings { get; set; }
        public List<PolylineCurve> Contours { get; set; }

        public TerrainResult()
        {
            Roads = new List<PolylineCurve>();
            Buildings = new List<Brep>();
            Contours = new List<PolylineCurve>();
        }
    }
}
