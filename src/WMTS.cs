/*
 * Draws the background map tiles for the current view of a PlanView. Update turns the screen
 * corners into map coordinates and picks a tile level from the view scale. It then draws the
 * covering tiles of two levels through RenderTileList, which asks WMTSCache for each tile and
 * skips tiles whose image is not there yet.
 */
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XAct;

using Serilog;
using ObriZa.Diagnostics;

namespace ObriZa
{
    public class WMTS
    {
        public WMTSService service;
        public WMTSCache cache;
        PlanView plan;
        public TileMapDefinition grb_bsk;
        public float qualityFactor = 0.75f; // higher is better

        public WMTS(WMTSService srv)
        {
            service = srv;

            
            // Needs service.capabilities loaded beforehand; the cache gets one slot per level of
            // the resulting definition.
            grb_bsk = service.CalcDefinition(Global.Config.MapId, "BPL72VL");
            cache = new WMTSCache(grb_bsk.levels, service);
        }

        public void RenderTileList(ref PlanView p, List<Tile> tiles, ref SKCanvas canvas) {
            SKPaint paint = new SKPaint();
            paint.FilterQuality = SKFilterQuality.None;

            foreach (Tile tile in tiles) {
                Vec2f pos = plan.MapVec2ScreenVec(tile.topLeftCorner);

                // Tile size in map units times 100 gives world units, which plan.scale turns into
                // pixels; this mirrors the 0.01 factor used in Update.
                float size_x = (float)((float)(tile.size.x) * 100 * plan.scale);
                float size_y = (float)((float)(tile.size.y) * 100 * plan.scale);
                TileCache tileCache = cache.TryFetchTileData(tile, p);

                if (tileCache != null && tileCache.image != null) {
                    SKRect canvRect = new SKRect(pos.x, pos.y, pos.x + size_x, pos.y + size_y);
                    p.canvas.DrawImage(tileCache.image, canvRect, paint);
                }
            }
        }
        
        public void Update(PlanView p, ref SKCanvas canvas) {
            plan = p;
            // The bottom-left screen corner maps to the top-left map corner once Y is flipped;
            // 0.01 converts world units to map units before homePos is added.
            Vec2f topLeft = plan.Screen2World(new Vec2f(0, plan.H)).FlippedY() * 0.01f;
            Vec2f bottomRight = plan.Screen2World(new Vec2f(plan.W, 0)).FlippedY() * 0.01f;

            MapVecBounds mapScreenBounds = new MapVecBounds();
            mapScreenBounds.min = MapVec.FromVec2f(topLeft) + plan.homePos;
            mapScreenBounds.max = MapVec.FromVec2f(bottomRight) + plan.homePos;

            // Example: scale 0.02 and qualityFactor 0.75 pass 1 / 0.015, about 66.7; a lower
            // qualityFactor passes a larger value.
            int gridLevel = grb_bsk.GetLevelForScale(1f / ((float)plan.scale * qualityFactor));

            // Tiles of level gridLevel - 1 are drawn first, so those of gridLevel paint over them
            // wherever their images are present.
            if (gridLevel > 0) {
                List<Tile> prevTiles = grb_bsk.GetTilesForRange(mapScreenBounds, gridLevel - 1);
                RenderTileList(ref p,prevTiles, ref canvas);
            }
            List<Tile> tiles = grb_bsk.GetTilesForRange(mapScreenBounds, gridLevel);
            RenderTileList(ref p, tiles, ref canvas);
        }
    }
}
