/*
 * Answers terrain elevation at a latitude/longitude from tiles already held in a TileCache and
 * never fetches anything itself. A point is mapped to its tile and a fractional pixel position,
 * and the four surrounding pixels are blended bilinearly; a pixel just past a tile edge is read
 * from the neighbouring tile. Whenever a needed tile is absent or not valid, 0 is used in its
 * place. Tiles must therefore be fetched into the same cache at the same zoom before sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GsiElevationMesh;

public class ElevationInterpolator
{
    private readonly TileCache _cache;
    private readonly int _zoom;

    /// <summary>
    /// Zoom defaults to 15 and must match the zoom the tiles were fetched at, or lookups miss the
    /// cache.
    /// </summary>
    public ElevationInterpolator(TileCache cache, int zoom = 15)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _zoom = zoom;
    }

    /// <summary>
    /// Limits the missing-tile log to the first five misses over this instance's lifetime.
    /// </summary>
    private int _debugCount;

    /// <summary>
    /// Returns 0 when the base tile is missing, which cannot be told apart from real sea-level
    /// ground.
    /// </summary>
    public double GetElevation(double lat, double lon)
    {
        TileCoord baseTile = TileCalculator.LatLonToTile(lat, lon, _zoom);

        ElevationTile? tile = _cache.Get(baseTile);
        if (tile == null || !tile.IsValid)
        {
            if (_debugCount < 5)
            {
                Console.WriteLine($"[DEBUG] GetElevation: tile not found for coord={baseTile}, cacheCount={_cache.Count}");
                _debugCount++;
            }
            return 0.0;
        }

        var (px, py) = TileCalculator.LatLonToPixelInTile(lat, lon, baseTile.X, baseTile.Y, _zoom);

        // Flooring gives the upper-left pixel of the 2 by 2 block, and the fractions weight the
        // blend; px 255.6 gives x0 255, x1 256 and fx 0.6.
        int x0 = (int)Math.Floor(px);
        int y0 = (int)Math.Floor(py);
        int x1 = x0 + 1;
        int y1 = y0 + 1;

        double fx = px - x0;
        double fy = py - y0;

        // Passed as top-left, top-right, bottom-left, bottom-right, which BilinearInterpolate
        // names q11, q21, q12 and q22.
        double q00 = GetElevationAtPixel(baseTile, x0, y0);
        double q10 = GetElevationAtPixel(baseTile, x1, y0);
        double q01 = GetElevationAtPixel(baseTile, x0, y1);
        double q11 = GetElevationAtPixel(baseTile, x1, y1);

        return BilinearInterpolate(fx, fy, q00, q10, q01, q11);
    }

    /// <summary>
    /// Moves a pixel index that is off the tile by at most one tile into the neighbour; pixel 256
    /// becomes pixel 0 of tile X+1, and -1 becomes pixel 255 of tile X-1.
    /// </summary>
    private double GetElevationAtPixel(TileCoord baseTile, int pixelX, int pixelY)
    {
        int tileX = baseTile.X;
        int tileY = baseTile.Y;

        if (pixelX < 0)
        {
            tileX--;
            pixelX += 256;
        }
        else if (pixelX >= 256)
        {
            tileX++;
            pixelX -= 256;
        }

        if (pixelY < 0)
        {
            tileY--;
            pixelY += 256;
        }
        else if (pixelY >= 256)
        {
            tileY++;
            pixelY -= 256;
        }

        ElevationTile? tile;
        if (tileX == baseTile.X && tileY == baseTile.Y)
        {
            tile = _cache.Get(baseTile);
        }
        else
        {
            tile = _cache.Get(tileX, tileY, baseTile.Zoom);
        }

        if (tile == null || !tile.IsValid)
        {
            // A missing neighbour contributes 0 and pulls the blended value toward zero near that
            // edge.
            return 0.0;
        }

        return tile.GetElevation(pixelX, pixelY);
    }

    /// <summary>
    /// Blends along x first, then along y. With fx 0.25, fy 0.5 and corners 10, 20, 30 and 40, the
    /// rows give 12.5 and 32.5 and the result is 22.5; fractions of 0 return q11 unchanged.
    /// </summary>
    public static double BilinearInterpolate(
        double fx, double fy,
        double q11, double q21,
        double q12, double q22)
    {
        double r1 = q11 * (1 - fx) + q21 * fx;
        double r2 = q12 * (1 - fx) + q22 * fx;
        return r1 * (1 - fy) + r2 * fy;
    }

    /// <summary>
    /// Keeps each point's given x and y and adds the sampled elevation, in input order; zeroCount
    /// in the log counts the points that came back as exactly 0.
    /// </summary>
    public List<GridPoint> GetElevations(List<(double lat, double lon, double x, double y)> points)
    {
        var result = new List<GridPoint>(points.Count);
        double minElev = double.MaxValue;
        double maxElev = double.MinValue;
        int zeroCount = 0;

        foreach (var (lat, lon, x, y) in points)
        {
            double z = GetElevation(lat, lon);
            result.Add(new GridPoint { X = x, Y = y, Z = z });
            if (z < minElev) minElev = z;
            if (z > maxElev) maxElev = z;
            if (z == 0.0) zeroCount++;
        }

        Console.WriteLine($"[DEBUG] GetElevations: {points.Count} points, elev range=[{minElev:F2}, {maxElev:F2}]m, zeroCount={zeroCount}");
        if (points.Count > 0)
        {
            var firstPt = points[0];
            var baseTile = TileCalculator.LatLonToTile(firstPt.lat, firstPt.lon, _zoom);
            var cachedTile = _cache.Get(baseTile);
            Console.WriteLine($"[DEBUG] First point: lat={firstPt.lat:F6}, lon={firstPt.lon:F6}, tile={baseTile}, tileExists={cachedTile != null}");
        }

        return result;
    }
}
