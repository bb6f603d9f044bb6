using System.Collections.Generic;
using System.IO;
using Mapbox.Vector.Tile;

namespace GsiElevationMesh
{
    /// <summary>
    /// Wrapper around Mapbox.Vector.Tile.VectorTileParser
    /// This provides a clean separation between our custom parsing and the library
    /// </summary>
    internal static class VectorTileParserLib
    {
        /// <summary>
        /// A thin pass-through, so the parser classes call one place for PBF decoding. The stream
        /// must be readable while the returned layers are enumerated.
        /// </summary>
        public static IEnumerable<VectorTileLayer> Parse(Stream stream)
        {
            return Mapbox.Vector.Tile.VectorTileParser.Parse(stream);
        }
    }
}
