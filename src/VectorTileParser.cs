/*
 * Decodes Mapbox-format vector tile bytes into road, building and contour features with
 * latitude/longitude coordinates. Each Extract method parses the whole buffer with
 * VectorTileParserLib, picks layers whose name matches its alias list, and keeps features of the
 * expected geometry type. It then copies a few attributes and maps every geometry point from
 * tile-local units to latitude/longitude through TileLocalToLatLon. ParseTile runs all three
 * extractors on one tile, and the FromTiles methods run one extractor over many tiles and join the
 * results. Errors are logged to the console and give empty or partial lists instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using Mapbox.Vector.Tile;

namespace GsiElevationMesh
{
    /// <summary>
    /// Unified vector tile parser for all GSI 2.0 layers
    /// Uses Mapbox.Vector.Tile for PBF parsing
    /// </summary>
    public static class VectorTileParser
    {
        // Standard extent for GSI vector tiles (Mapbox standard)
        private const int DefaultExtent = 4096; 

        // Layer Name Aliases (GSI vs Standard)
        private static readonly string[] RoadCenterlineLayerNames = { "RdCL", "road", "rdcl" };
        /// <summary>
        /// The alias lists are compared with OrdinalIgnoreCase, so a layer named "RDEDG" also
        /// counts as a road edge.
        /// </summary>
        private static readonly string[] RoadEdgeLayerNames = { "RdEdg", "rdedg" };
        private static readonly string[] BuildingLayerNames = { "BldA", "building", "blda" };
        private static readonly string[] ContourLayerNames = { "Cntr", "cntr", "contour" };

        /// <summary>
        /// Parse vector tile from PBF data
        /// </summary>
        public static ParsedVectorTile ParseTile(byte[] pbfData, TileCoord coord, bool includeRoadEdges = true)
        {
            // Coord is set before any parsing, so even an empty or failed tile still reports which
            // tile it came from.
            var parsed = new ParsedVectorTile { Coord = coord };
            
            // Null or empty data returns a tile whose lists are empty.
            if (pbfData == null || pbfData.Length == 0) return parsed;

            // Roads, buildings and contours each re-parse the whole buffer. A failure inside any
            // one is caught there and gives an empty list, so this catch only sees errors outside them.
            try
            {
                parsed.Roads = ExtractRoads(pbfData, coord, includeRoadEdges);
                parsed.Buildings = ExtractBuildings(pbfData, coord);
                parsed.Contours = ExtractContours(pbfData, coord);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to parse vector tile {coord}: {ex.Message}");
            }

            return parsed;
        }

        /// <summary>
        /// Extract road features from PBF
        /// </summary>
        public static List<RoadFeature> ExtractRoads(byte[] pbfData, TileCoord coord, bool includeEdges = true)
        {
            var roads = new List<RoadFeature>();
            // Each extractor checks for null or empty data itself, so it can also be called
            // directly without ParseTile.
            if (pbfData == null || pbfData.Length == 0) return roads;

            // The try wraps the whole layer loop, so an exception partway through keeps the roads
            // already added and loses the rest of that tile.
            try
            {
                using (var stream = new MemoryStream(pbfData))
                {
                    foreach (var layerInfo in VectorTileParserLib.Parse(stream))
                    {
                        // Check if this is a road layer (support aliases)
                        bool isCenterline = RoadCenterlineLayerNames.Any(n => string.Equals(n, layerInfo.Name, StringComparison.OrdinalIgnoreCase));
                        // A layer is classed by its name alone. The isEdge result is stored on
                        // each feature, and RoadGenerator.GenerateCenterlines and GenerateEdges
                        // filter on it.
                        bool isEdge = RoadEdgeLayerNames.Any(n => string.Equals(n, layerInfo.Name, StringComparison.OrdinalIgnoreCase));
                        
                        // Only parse requested layers
                        if (isCenterline || (includeEdges && isEdge))
                        {
                            // Extent is the number of tile-local units across one tile. A layer
                            // that reports 0 falls back to 4096, and this value scales every point
                            // below.
                            int currentExtent = layerInfo.Extent > 0 ? (int)layerInfo.Extent : DefaultExtent;

                            foreach (var feature in layerInfo.VectorTileFeatures)
                            {
                                // Only LineString features become roads; point and polygon
                                // features in a road layer are skipped.
                                if (feature.GeometryType == Tile.GeomType.LineString)
                                {
                                    // A feature without an Id gets a new GUID, so its Id differs
                                    // each time the same tile is parsed.
                                    var road = new RoadFeature
                                    {
                                        Id = feature.Id?.ToString() ?? Guid.NewGuid().ToString(),
                                        IsEdge = isEdge,
                                        Coordinates = new List<(double Lat, double Lon)>()
                                    };
                                    
                                    // Extract attributes
                                    if (feature.Attributes != null)
                                    {
                                        foreach(var kvp in feature.Attributes)
                                        {
                                            // Keys match case-insensitively, and both ftCode and
                                            // type write RoadType, so when a feature has both keys
                                            // the one enumerated last wins.
                                            if (string.Equals(kvp.Key, "ftCode", StringComparison.OrdinalIgnoreCase) || 
                                                string.Equals(kvp.Key, "type", StringComparison.OrdinalIgnoreCase))
                                            {
                                                road.RoadType = kvp.Value?.ToString();
                                            }
                                            else if (string.Equals(kvp.Key, "name", StringComparison.OrdinalIgnoreCase))
                                            {
                                                road.Name = kvp.Value?.ToString();
                                            }
                                        }
                                    }

                                    // Decode geometry coordinates
                                    foreach (var ring in feature.Geometry)
                                    {
                                        // Points from every part of the geometry are appended in
                                        // order to one coordinate list, and each coordinate is
                                        // truncated to int before conversion.
                                        foreach (var point in ring)
                                        {
                                            var latLon = TileLocalToLatLon((int)point.X, (int)point.Y, coord, currentExtent);
                                            road.Coordinates.Add(latLon);
                                        }
                                    }

                                    // Features with fewer than two decoded points cannot form a
                                    // line and are dropped.
                                    if (road.Coordinates.Count >= 2)
                                    {
                                        roads.Add(road);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to extract roads from tile {coord}: {ex.Message}");
            }

            return roads;
        }

        /// <summary>
        /// Extract building features from PBF
        /// </summary>
        public static List<BuildingFeature> ExtractBuildings(byte[] pbfData, TileCoord coord)
        {
            var buildings = new List<BuildingFeature>();
            if (pbfData == null || pbfData.Length == 0) return buildings;

            try
            {
                 // Each extractor opens its own stream over the same bytes and walks the layers on
                 // its own.
                 using (var stream = new MemoryStream(pbfData))
                {
                    foreach (var layerInfo in VectorTileParserLib.Parse(stream))
                    {
                        bool isBuildingLayer = BuildingLayerNames.Any(n => string.Equals(n, layerInfo.Name, StringComparison.OrdinalIgnoreCase));

                        if (isBuildingLayer)
                        {
                            int currentExtent = layerInfo.Extent > 0 ? (int)layerInfo.Extent : DefaultExtent;
                            foreach (var feature in layerInfo.VectorTileFeatures)
                            {
                                // Only Polygon features count. Each geometry part becomes its own
                                // ring, and this method does not tell outer rings from holes.
                                if (feature.GeometryType == Tile.GeomType.Polygon)
                                {
                                    var building = new BuildingFeature
                                    {
                                        Id = feature.Id?.ToString() ?? Guid.NewGuid().ToString(),
                                        Rings = new List<List<(double Lat, double Lon)>>()
                                    };
                                    
                                    // Extract attributes
                                    if (feature.Attributes != null)
                                    {
                                        foreach(var kvp in feature.Attributes)
                                        {
                                            if (string.Equals(kvp.Key, "ftCode", StringComparison.OrdinalIgnoreCase) || 
                                                string.Equals(kvp.Key, "type", StringComparison.OrdinalIgnoreCase))
                                            {
                                                building.BuildingType = kvp.Value?.ToString();
                                            }
                                            else if (string.Equals(kvp.Key, "name", StringComparison.OrdinalIgnoreCase))
                                            {
                                                building.Name = kvp.Value?.ToString();
                                            }
                                        }
                                    }

                                    // Process each ring (outer boundary and holes)
                                    foreach (var ringCoords in feature.Geometry)
                                    {
                                        var ring = new List<(double Lat, double Lon)>();
                                        foreach (var point in ringCoords)
                                        {
                                            var latLon = TileLocalToLatLon((int)point.X, (int)point.Y, coord, currentExtent);
                                            ring.Add(latLon);
                                        }
                                        // A ring with fewer than three points cannot enclose an
                                        // area and is dropped; a two-point part is skipped while a
                                        // triangle is kept.
                                        if (ring.Count >= 3)
                                        {
                                            building.Rings.Add(ring);
                                        }
                                    }

                                    // A building is kept only if at least one of its rings passes
                                    // the size check.
                                    if (building.Rings.Count > 0)
                                    {
                                        buildings.Add(building);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to extract buildings from tile {coord}: {ex.Message}");
            }

            return buildings;
        }

        /// <summary>
        /// Convert tile-local coordinates to lat/lon
        /// </summary>
        private static (double Lat, double Lon) TileLocalToLatLon(int localX, int localY, TileCoord coord, int extent)
        {
            // The point is treated as a fractional tile position and run through the inverse Web
            // Mercator formulas that TileCalculator.TileToLatLon also uses. Example: zoom 0, tile
            // (0, 0), extent 4096 and local (2048, 2048) give tile position (0.5, 0.5), so lon =
            // 0.5 * 360 - 180 = 0 and lat = atan(sinh(0)) = 0.
            int n = 1 << coord.Zoom;
            
            // Scale local to 0.0 - 1.0
            double localXScaled = (double)localX / extent;
            // Local values below 0 or above extent are not clamped, so they map to positions
            // outside this tile.
            double localYScaled = (double)localY / extent;

            double tileX = coord.X + localXScaled;
            double tileY = coord.Y + localYScaled;

            double lon = tileX / n * 360.0 - 180.0;
            // A larger tileY lies further south: tileY = 0 maps to the top edge of the Web
            // Mercator range and tileY = n to the bottom edge.
            double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * tileY / n))) * 180.0 / Math.PI;
            
            return (lat, lon);
        }

        /// <summary>
        /// Extract all roads from multiple tiles
        /// </summary>
        public static List<RoadFeature> ExtractRoadsFromTiles(Dictionary<TileCoord, byte[]> tiles, bool includeEdges = true)
        {
            var allRoads = new List<RoadFeature>();
            // Tiles are handled in dictionary enumeration order and their features are joined
            // without merging, so a feature present in several tiles appears once for each tile.
            foreach (var kvp in tiles)
            {
                // Null entries are skipped rather than passed to ExtractRoads.
                if (kvp.Value != null)
                {
                    var roads = ExtractRoads(kvp.Value, kvp.Key, includeEdges);
                    allRoads.AddRange(roads);
                }
            }
            return allRoads;
        }

        /// <summary>
        /// Extract all buildings from multiple tiles
        /// </summary>
        public static List<BuildingFeature> ExtractBuildingsFromTiles(Dictionary<TileCoord, byte[]> tiles)
        {
            var allBuildings = new List<BuildingFeature>();
            foreach (var kvp in tiles)
            {
                if (kvp.Value != null)
                {
                    var buildings = ExtractBuildings(kvp.Value, kvp.Key);
                    allBuildings.AddRange(buildings);
                }
            }
            return allBuildings;
        }

        /// <summary>
        /// Extract contour lines from PBF
        /// </summary>
        public static List<ContourFeature> ExtractContours(byte[] pbfData, TileCoord coord)
        {
            var contours = new List<ContourFeature>();
            if (pbfData == null || pbfData.Length == 0) return contours;

            try
            {
                using (var stream = new MemoryStream(pbfData))
                {
                    foreach (var layerInfo in VectorTileParserLib.Parse(stream))
                    {
                        bool isContourLayer = ContourLayerNames.Any(n => string.Equals(n, layerInfo.Name, StringComparison.OrdinalIgnoreCase));

                        if (isContourLayer)
                        {
                            int currentExtent = layerInfo.Extent > 0 ? (int)layerInfo.Extent : DefaultExtent;
                            foreach (var feature in layerInfo.VectorTileFeatures)
                            {
                                // Contours are read only from LineString features, and as with
                                // roads all geometry parts go into one coordinate list.
                                if (feature.GeometryType == Tile.GeomType.LineString)
                                {
                                    var contour = new ContourFeature
                                    {
                                        Id = feature.Id?.ToString() ?? Guid.NewGuid().ToString(),
                                        Coordinates = new List<(double Lat, double Lon)>()
                                    };
                                    
                                    // Extract attributes
                                    if (feature.Attributes != null)
                                    {
                                        foreach(var kvp in feature.Attributes)
                                        {
                                            // Both alti and vt_alti set Altitude, and both ftCode
                                            // and vt_code set FtCode. When a feature has both keys
                                            // of a pair, the one later in enumeration order wins.
                                            if (string.Equals(kvp.Key, "alti", StringComparison.OrdinalIgnoreCase) || 
                                                string.Equals(kvp.Key, "vt_alti", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // Altitude may arrive as any numeric type or as
                                                // text. Each is widened to double. A value that
                                                // cannot be parsed leaves Altitude at 0.
                                                if (kvp.Value is double d) contour.Altitude = d;
                                                else if (kvp.Value is float f) contour.Altitude = f;
                                                else if (kvp.Value is int i) contour.Altitude = i;
                                                else if (kvp.Value is long l) contour.Altitude = l;
                                                else if (double.TryParse(kvp.Value?.ToString(), out double altParsed)) contour.Altitude = altParsed;
                                            }
                                            else if (string.Equals(kvp.Key, "ftCode", StringComparison.OrdinalIgnoreCase) ||
                                                     string.Equals(kvp.Key, "vt_code", StringComparison.OrdinalIgnoreCase))
                                            {
                                                contour.FtCode = kvp.Value?.ToString();
                                                // ContourType is recomputed each time a code key is
                                                // seen, so it always matches the final FtCode. A
                                                // feature with no code key keeps whatever
                                                // ContourType a new ContourFeature starts with.
                                                contour.ContourType = ParseContourType(contour.FtCode);
                                            }
                                        }
                                    }

                                    // Decode geometry coordinates
                                    foreach (var ring in feature.Geometry)
                                    {
                                        foreach (var point in ring)
                                        {
                                            var latLon = TileLocalToLatLon((int)point.X, (int)point.Y, coord, currentExtent);
                                            contour.Coordinates.Add(latLon);
                                        }
                                    }

                                    // Contours with fewer than two points are dropped. A contour
                                    // with no altitude attribute is still kept.
                                    if (contour.Coordinates.Count >= 2)
                                    {
                                        contours.Add(contour);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Failed to extract contours from tile {coord}: {ex.Message}");
            }

            return contours;
        }

        /// <summary>
        /// Parse contour type from GSI ftCode
        /// 7351: Index contour (thick, labeled)
        /// 7352: Intermediate contour (normal)
        /// 7353: Supplementary contour (dashed)
        /// </summary>
        private static ContourType ParseContourType(string ftCode)
        {
            // Matching is exact and case-sensitive. Null, or any other string such as a code with
            // extra whitespace, returns Unknown.
            switch (ftCode)
            {
                case "7351": return ContourType.Index;
                case "7352": return ContourType.Intermediate;
                case "7353": return ContourType.Supplementary;
                default: return ContourType.Unknown;
            }
        }

        /// <summary>
        /// Extract all contours from multiple tiles
        /// </summary>
        public static List<ContourFeature> ExtractContoursFromTiles(Dictionary<TileCoord, byte[]> tiles)
        {
            var allContours = new List<ContourFeature>();
            foreach (var kvp in tiles)
            {
                // Null entries are skipped, and every other tile's contours are appended in
                // enumeration order.
                if (kvp.Value != null)
                {
                    var contours = ExtractContours(kvp.Value, kvp.Key);
                    allContours.AddRange(contours);
                }
            }
            return allContours;
        }
    }
}
