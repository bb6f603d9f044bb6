using System;
using System.Collections.Generic;

namespace GsiElevationMesh
{
    /// <summary>
    /// Contour type classification for GSI 2.0
    /// </summary>
    public enum ContourType
    {
        /// <summary>Index contour (thick, labeled with elevation, 5x interval)</summary>
        Index,      // ftCode 7351
        
        /// <summary>Intermediate/normal contour (regular elevation lines)</summary>
        Intermediate, // ftCode 7352
        
        /// <summary>Supplementary contour (dashed lines between main contours)</summary>
        Supplementary, // ftCode 7353
        
        /// <summary>Unknown type</summary>
        Unknown
    }

    /// <summary>
    /// Represents a contour line feature from GSI vector tiles
    /// </summary>
    public class ContourFeature
    {
        /// <summary>Unique identifier for this contour</summary>
        public string Id { get; set; }
        
        /// <summary>Contour type (index, intermediate, or supplementary)</summary>
        public ContourType ContourType { get; set; }
        
        /// <summary>Altitude/elevation value in meters</summary>
        public double? Altitude { get; set; }
        
        /// <summary>GSI ftCode (7351, 7352, or 7353)</summary>
        public string FtCode { get; set; }
        
        /// <summary>Geographic coordinates as (Lat, Lon) pairs</summary>
        public List<(double Lat, double Lon)> Coordinates { get; set; }
    }
}
