/*
 * Turns the plan's print area into a spatial filter and asks WFSService for each layer inside it.
 * GetMapVecBounds converts the area to map coordinates around plan.homePos, and GetBoundsShapeStr
 * writes that box as a closed polygon in an intersects filter. Each Get method passes that filter
 * together with its layer name.
 */
using ACadSharp;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace ObriZa
{
    public class WFS
    {
        WFSService? service;
        public PlanView plan;

        public WFS(WFSService? srv, PlanView _plan)
        {
            service = srv;
            plan = _plan;

        }

        /// <summary>
        /// Scales plan units by 0.01, then pads: the offset moves min by (-40, +40) and max by
        /// (+40, -40). A flipped, scaled min of (10, 20) and max of (50, 5) become (-30, 60) and
        /// (90, -35), and each is then shifted by homePos.
        /// </summary>
        public MapVecBounds GetMapVecBounds()
        {
            AABB bereik = plan.GetAfdrukBereik();
            Vec2f offset = new ObriZa.Vec2f(-40, 40);
            MapVec min = (MapVec.FromVec2f(bereik.min.FlippedY() * 0.01f + offset)) + plan.homePos;
            MapVec max = MapVec.FromVec2f(bereik.max.FlippedY() * 0.01f - offset) + plan.homePos;
            return new MapVecBounds { min = min, max = max };

        }

        public string GetBoundsShapeStr()
        {
            MapVecBounds b = GetMapVecBounds();

            MapVec BL = new MapVec(b.min.x, b.min.y);//bottomleft
            MapVec TL = new MapVec(b.min.x, b.max.y);//topleft
            MapVec TR = new MapVec(b.max.x, b.max.y);//topRight
            MapVec BR = new MapVec(b.max.x, b.min.y);//bottomRight
            // The first corner is repeated last to close the ring. Every Get call rebuilds this
            // filter from the plan's current area.
            return $"intersects(SHAPE,Polygon(({BL.ToText()}, {TL.ToText()}, {TR.ToText()}, {BR.ToText()}, {BL.ToText()})))";
        }

        public async Task<FeatureCollection?> GetADP()
        {
            return await service.GetFeatureCollection(WFSService.ADP, GetBoundsShapeStr());
        }

        public async Task<FeatureCollection?> GetHouseNumbers()
        {
            return await service.GetFeatureCollection(WFSService.TBLGBGADR, GetBoundsShapeStr());
        }

        public async Task<FeatureCollection?> GetGebouwen()
        {
            return await service.GetFeatureCollection(WFSService.GBG, GetBoundsShapeStr());
        }
        public async Task<FeatureCollection?> GetGebouwAanhorigheden()
        {
            return await service.GetFeatureCollection(WFSService.GBA, GetBoundsShapeStr());
        }
        public async Task<FeatureCollection?> GetWBN()
        {
            return await service.GetFeatureCollection(WFSService.WBN, GetBoundsShapeStr());
        }
        public async Task<FeatureCollection?> GetWGO()
        {
            return await service.GetFeatureCollection(WFSService.WGO, GetBoundsShapeStr());
        }
        public async Task<FeatureCollection?> GetWGR()
        {
            return await service.GetFeatureCollection(WFSService.WGR, GetBoundsShapeStr());
        }
    }
}
