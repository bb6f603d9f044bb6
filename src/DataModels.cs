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
        public List<Point3d> VertexPoints;      // Gi_A: Mesh vertices (road points)
        /// <summary>
        /// Each entry in EdgePoints is counted as an external edge point. FinalTotal is the sum of
        /// both lists.
        /// </summary>
        public List<Point3d> EdgePoints;        // Gi_B: 1-ring boundary points (F1)
        public LayerStats Stats = new LayerStats(); // Internal vs edge counts for this layer
    }

    /// <summary>
    /// Represents a parsed vector tile (e.g. Roads, Buildings)
    /// </summary>
    public class ParsedVectorTile
    {
        public TileCoord Coord;
        public List<RoadFeature> Roads;
        public List<BuildingFeature> Buildings;
    }

    /// <summary>
    /// Represents a road feature
    /// </summary>
    public class RoadFeature
    {
        public string Id;
        /// <summary>
        /// True only when the feature came from the RdEdg layer.
        /// </summary>
        public bool IsEdge; // True if road edge (sokuryou)
        public List<(double Lat, double Lon)> Coordinates;
        public string RoadType; // Optional metadata
        public string Name; // Optional metadata
    }

    /// <summary>
    /// Represents a building feature
    /// </summary>
    public class BuildingFeature
    {
        public string Id;
        /// <summary>
        /// Each ring has at least 3 points, and there is at least one ring once the building is
        /// added by the parser.
        /// </summary>
        public List<List<(double Lat, double Lon)>> Rings;
        public string BuildingType; // Optional metadata
        public string Name; // Optional metadata
    }
}
