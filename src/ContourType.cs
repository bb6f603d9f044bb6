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
}
