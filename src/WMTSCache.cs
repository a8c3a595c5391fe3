/*
 * Keeps downloaded tile images per level and fetches missing ones in the background.
 * TryFetchTileData returns null for a tile seen for the first time, records an empty entry so that
 * tile is not requested again, and starts FetchImage. When the bytes arrive the image is set and
 * the PlanView is told to redraw. A failed fetch removes the entry so a later render requests it
 * again.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriZa
{
    public class TileCache
    {
        public Tile tile;
        public SKImage image;

        public TileCache(Tile t) {
            tile = t;
            image = null;
        }
    }
    public class WMTSLevelCache {
        public List<TileCache> tileCaches = new List<TileCache>();

        public WMTSLevelCache() {
            tileCaches = new List<TileCache>();
        }
    }
    public class WMTSCache
    {
        WMTSService service;
        public List<WMTSLevelCache> levels = new List<WMTSLevelCache>();

        /// <summary>
        /// Creates one level cache per index from 0 to maxLevel - 1; a tile whose level lies
        /// outside that range makes levels[t.level] throw.
        /// </summary>
        public WMTSCache(int maxLevel, WMTSService srvc) {
            service = srvc;
            levels = new List<WMTSLevelCache>();

            for (int i = 0; i < maxLevel; ++i) {
                levels.Add(new WMTSLevelCache());
            }
        }

        /// <summary>
        /// Linear search for a matching row and column within the tile's level; returns null when
        /// there is none.
        /// </summary>
        public TileCache FindTileCache(Tile t) {
            TileCache? tileCache = null;

            foreach (TileCache c in levels[t.level].tileCaches) {
                if(c.tile.row == t.row && c.tile.col == t.col) {
                    tileCache = c;
                    break;
                }
            }

            return tileCache;
        }

        public TileCache TryFetchTileData(Tile t, PlanView p) {
            TileCache? tileCache = FindTileCache(t);

            if (tileCache == null) {
                tileCache = new TileCache(t);
                _ = FetchImage(tileCache, p);
                levels[t.level].tileCaches.Add(tileCache);
                // Null means draw nothing this pass. Later calls return the entry while its image
                // is still null, so callers check both.
                return null;
            }

            return tileCache;
        }

        public void TryDeleteTile(Tile t) {
            TileCache? tile = FindTileCache(t);

            if (tile != null) {
                levels[t.level].tileCaches.Remove(tile);
            }
        }

        public async Task FetchImage(TileCache tile, PlanView p) {
            byte[] imageData;

            try {
                imageData = await service.GetPNG(Global.Config.MapId, "BPL72VL", tile.tile.level, tile.tile.row, tile.tile.col);
            }catch(Exception e) {
                imageData = null;
            }
            

            if (imageData != null) {
                SKImage imgBmp = SKImage.FromEncodedData(imageData);

                tile.image = imgBmp;
                // Marking the plan dirty and forcing a redraw lets the next draw pick up the new
                // image.
                p.isDirty = true;
                p.ForceRedraw();
            } else {
                TryDeleteTile(tile.tile);
                return;
            }
        }
    }
}
