using System.Collections.Generic;
using Rhino.Geometry;

namespace GsiElevationMesh
{
    /// <summary>
    /// Brep clipping mode for boundary handling
    /// </summary>
    public enum BrepClipMode
    {
        /// <summary>
        /// Keep faces whose centroid is inside the boundary (fastest, good for separate objects)
        /// </summary>
        CentroidInside = 0,

        /// <summary>
        /// Keep faces if ANY part is inside the boundary (for boundary zone handling)
        /// </summary>
        AnyPartInside = 1,

        /// <summary>
        /// Keep only faces where ALL vertices are inside the boundary (original behavior)
        /// </summary>
        CompletelyInside = 2
    }
    /// <summary>
    /// Tracks internal (post-intersection) vertex vs edge point counts
    /// for a single layer render pass.
    /// </summary>
    public class LayerStats
    {
        /// <summary>Final intersection vertices kept as mesh vertices (both endpoint polygons covered)</summary>
        public int InternalVertices;
        /// <summary>Final intersection vertices included only as edge points (one endpoint outside polygon)</summary>
        public int ExternalEdgePoints;
        /// <summary>Total reaching the mesh builder (vertices + edgePoints)</summary>
        public int FinalTotal;
    }

    /// <summary>
    /// Represents a rendered layer with its grasshopper points
    /// </summary>
    public class RenderedLayer
    {
        public string Name;
        /// <summary>
        /// Each entry in VertexPoints is counted as an internal vertex in Stats.
        /// </summary>
        public List<Point3d> VertexPoints;      // Mesh vertices (road points)
        /// <summary>
        /// Each entry in EdgePoints is counted as an external edge point. FinalTotal is the sum of
        /// both lists.
        /// </summary>
        public List<Point3d> EdgePoints;        // 1-ring boundary points
        public LayerStats Stats = new LayerStats(); // Internal vs edge counts for this layer
    }
}
