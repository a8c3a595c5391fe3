/*
 * Converts between map positions and tile indices in a tiled map grid, and lists the tiles that
 * cover an area. A TileMatrix turns its scale denominator and pixel tile size into a map-unit tile
 * size, then maps positions to row/column pairs and back to tile corners. Rows count downward from
 * the top-left corner and columns count rightward. TileMapDefinition keeps one matrix per level,
 * picks a level for a scale, and builds Tile records for every cell inside a bounds rectangle.
 */
using System;
using System.Collections.Generic;

namespace ObriZa
{
    public class TileMatrix
    {
        public decimal scaledenominator { get; set; }
        public MapVec topLeftCorner { get; set; }
        public long tileWidth { get; set; }
        public long tileHeight { get; set; }
        public long matrixWidth { get; set; }
        public long matrixHeight { get; set; }
        public long minTileRow { get; set; }
        public long maxTileRow { get; set; }
        public long minTileCol { get; set; }
        public long maxTileCol { get; set; }

        /// <summary>
        /// Distances are taken as absolute offsets from the corner and truncated to whole tiles.
        /// For example, with a tile width of 100 and x 250 right of the corner, col is 2, or 3 when
        /// includingCol is set. Clamping runs after the +1, so the result stays within the min/max
        /// tile range.
        /// </summary>
        public (long row, long col) GetRowColForPos(MapVec pos, bool clampToBounds, bool includingRow, bool includingCol)
        {
            MapVec pos2 = pos - topLeftCorner;
            pos2.x = Math.Abs(pos2.x);
            pos2.y = Math.Abs(pos2.y);
            MapVec realTileSize = GetRealTileSize();
            float wx = (float)realTileSize.x;
            float wy = (float)realTileSize.y;

            long row = (int)((float)pos2.y / wy);
            long col = (int)((float)pos2.x / wx);
            if (includingRow) row += 1;
            if (includingCol) col += 1;
            if (clampToBounds)
            {
                row = Math.Max(row, minTileRow);
                row = Math.Min(row, maxTileRow);
                col = Math.Max(col, minTileCol);
                col = Math.Min(col, maxTileCol);
            }

            return (row, col);
        }

        public MapVec GetRealTileSize()
        {
            // For example, a tile width of 256 at a scale denominator of 1000 gives 256 × 1000 ×
            // 0.00028 = 71.68 map units.
            decimal w = tileWidth * scaledenominator * (decimal)(0.00028);
            decimal h = tileHeight * scaledenominator * (decimal)(0.00028);
            return new MapVec(w, h);
        }

        public MapVec GetTileTopLeft(long r, long c)
        {
            MapVec realTileSize = GetRealTileSize();
            decimal new_x = topLeftCorner.x + (realTileSize.x * c);
            // Y is subtracted because row numbers grow downward from the top-left corner.
            decimal new_y = topLeftCorner.y - (realTileSize.y * r);
            MapVec newpos = new MapVec(new_x, new_y);
            return newpos;
        }
    }

    /// <summary>
    /// A single grid cell produced by GetTilesForRange, holding its corner, its map-unit size and
    /// its grid indices.
    /// </summary>
    public class Tile
    {
        public MapVec topLeftCorner { get; set; }
        public MapVec size { get; set; }
        public int level;
        public long row;
        public long col;

        public Tile(MapVec tl, MapVec sz, int lvl, long r, long c)
        {
            topLeftCorner = tl;
            size = sz;
            level = lvl;
            row = r;
            col = c;
        }
    }

    public class TileMapDefinition
    {
        public MapVecBounds boundingbox { get; set; }
        public List<TileMatrix> tileMatrices { get; set; }
        public int levels = 0;

        public TileMapDefinition()
        {
            // Starts with an empty matrix list, so GetLevelForScale returns -1 until matrices are
            // added.
            tileMatrices = new List<TileMatrix>();
            boundingbox = new MapVecBounds();
            levels = 0;
        }

        /// <summary>
        /// Returns the first level whose scale denominator × 0.028 is below scale, otherwise the
        /// last level. For example, denominators 5000 and 1000 give thresholds of 140 and 28, so a
        /// scale of 50 returns level 1.
        /// </summary>
        public int GetLevelForScale(float scale)
        {
            for (int i = 0; i < tileMatrices.Count; i++)
            {
                var tileMatrix = tileMatrices[i];
                double tsize = (float)tileMatrix.scaledenominator * 0.028;
                if (scale > tsize) return i;
            }
            return tileMatrices.Count - 1;
        }

        public List<Tile> GetTilesForRange(MapVecBounds bounds, int level)
        {
            var tiles = new List<Tile>();
            // A level outside the list throws ArgumentOutOfRangeException.
            var matrix = tileMatrices[level];
            var topLeftCorner = matrix.topLeftCorner;
            var diff = bounds.max - bounds.min;

            (var minrow, var mincol) = matrix.GetRowColForPos(bounds.min, true, true, false);
            (var maxrow, var maxcol) = matrix.GetRowColForPos(bounds.max, true, false, true);
            var rowdiff = Math.Abs(maxrow - minrow);
            var coldiff = Math.Abs(maxcol - mincol);

            MapVec tileSize = matrix.GetRealTileSize();

            // The row and column from each corner serve as exclusive upper bounds. For example, if
            // min falls in row 4 (becoming 5) and col 2, and max falls in row 1 and col 6
            // (becoming 7), the loops cover rows 1–4 and cols 2–6.
            long minrow2 = Math.Min(minrow, maxrow);
            long maxrow2 = Math.Max(minrow, maxrow);
            long mincol2 = Math.Min(mincol, maxcol);
            long maxcol2 = Math.Max(mincol, maxcol);
            for (long r = minrow2; r < maxrow2; r++)
            {
                for (long c = mincol2; c < maxcol2; c++)
                {
                    var tl = matrix.GetTileTopLeft(r, c);
                    var tile = new Tile(tl, tileSize, level, r, c);
                    tiles.Add(tile);
                }
            }

            return tiles;
        }
    }
}
