using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriZa
{
    /// <summary>
    /// Picks the print area of a plan as a pure function, in Lambert-72 metres (x east, y north):
    /// the parcel, grown by the buildings and annexes standing on it, by the street in front of
    /// each edge that borders a road, and by whatever is already drawn; then a margin all round.
    /// Without a parcel (lot box or a parcel polygon around the address) there is no result.
    /// </summary>
    public static class SmartPrintArea
    {
        /// <summary>Metres of street shown beyond an edge that borders a road.</summary>
        public const double StreetMeters = 6.0;
        /// <summary>How far from an edge a road still counts as bordering it.</summary>
        public const double StreetSearchMeters = 10.0;
        /// <summary>Margin round the result, as for the parcel print area (PlanView.PerceelMarginMeters).</summary>
        public const double MarginMeters = 0.5;

        public class P
        {
            public double X, Y;

            public P(double x, double y)
            {
                X = x;
                Y = y;
            }
        }

        public class Box
        {
            public double MinX, MinY, MaxX, MaxY;

            public Box(double minX, double minY, double maxX, double maxY)
            {
                MinX = minX;
                MinY = minY;
                MaxX = maxX;
                MaxY = maxY;
            }

            public double Width => MaxX - MinX;
            public double Height => MaxY - MinY;

            public static Box Of(IEnumerable<P> points)
            {
                List<P> list = points.ToList();
                return new Box(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X), list.Max(p => p.Y));
            }

            internal Box Union(Box b) => new Box(Math.Min(MinX, b.MinX), Math.Min(MinY, b.MinY), Math.Max(MaxX, b.MaxX), Math.Max(MaxY, b.MaxY));

            internal bool Contains(P p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

            internal bool Contains(Box b) => b.MinX >= MinX && b.MaxX <= MaxX && b.MinY >= MinY && b.MaxY <= MaxY;
        }

        public class Input
        {
            public P AddressPoint;
            public Box LotBox;
            public List<List<P>> Parcels;
            public List<List<P>> Buildings;
            public List<List<P>> Annexes;
            public List<List<P>> Roads;
            public Box Drawing;
        }

        public class Result
        {
            public Box Area;
            /// <summary>Edges of the parcel that border a road and were extended into the street.</summary>
            public int StreetEdges;
            /// <summary>Buildings and annexes taken in.</summary>
            public int Buildings;
            /// <summary>Whether the drawn content made the area larger.</summary>
            public bool UsedDrawing;
        }

        public static Result Compute(Input input)
        {
            Box lot = input.LotBox;
            if (lot == null && input.AddressPoint != null)
            {
                List<P> parcel = (input.Parcels ?? new List<List<P>>()).FirstOrDefault(r => r.Count > 2 && Inside(input.AddressPoint, r));
                if (parcel != null) lot = Box.Of(parcel);
            }
            if (lot == null)
            {
                return null;
            }

            Result result = new Result();
            Box area = lot;

            // a building belongs to the parcel when its centre stands on it
            foreach (List<P> ring in (input.Buildings ?? new List<List<P>>()).Concat(input.Annexes ?? new List<List<P>>()))
            {
                if (ring.Count < 3) continue;
                Box b = Box.Of(ring);
                if (lot.Contains(new P((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2)))
                {
                    area = area.Union(b);
                    result.Buildings++;
                }
            }

            // the bands just outside each edge of the parcel: west, east, south, north
            Box[] bands =
            {
                new Box(lot.MinX - StreetSearchMeters, lot.MinY, lot.MinX, lot.MaxY),
                new Box(lot.MaxX, lot.MinY, lot.MaxX + StreetSearchMeters, lot.MaxY),
                new Box(lot.MinX, lot.MinY - StreetSearchMeters, lot.MaxX, lot.MinY),
                new Box(lot.MinX, lot.MaxY, lot.MaxX, lot.MaxY + StreetSearchMeters),
            };
            List<List<P>> roads = (input.Roads ?? new List<List<P>>()).Where(r => r.Count > 2).ToList();
            for (int i = 0; i < bands.Length; i++)
            {
                if (!roads.Any(r => Touches(bands[i], r))) continue;
                result.StreetEdges++;
                if (i == 0) area = area.Union(new Box(lot.MinX - StreetMeters, area.MinY, area.MaxX, area.MaxY));
                if (i == 1) area = area.Union(new Box(area.MinX, area.MinY, lot.MaxX + StreetMeters, area.MaxY));
                if (i == 2) area = area.Union(new Box(area.MinX, lot.MinY - StreetMeters, area.MaxX, area.MaxY));
                if (i == 3) area = area.Union(new Box(area.MinX, area.MinY, area.MaxX, lot.MaxY + StreetMeters));
            }

            if (input.Drawing != null && !area.Contains(input.Drawing))
            {
                area = area.Union(input.Drawing);
                result.UsedDrawing = true;
            }

            result.Area = new Box(area.MinX - MarginMeters, area.MinY - MarginMeters, area.MaxX + MarginMeters, area.MaxY + MarginMeters);
            return result;
        }

        /// <summary>Whether the polygon ring reaches into the box: a corner or edge inside it, or the box inside the ring.</summary>
        private static bool Touches(Box box, List<P> ring)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                if (SegmentInBox(ring[i], ring[(i + 1) % ring.Count], box)) return true;
            }
            return Inside(new P((box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2), ring);
        }

        // Liang-Barsky clipping: does any part of segment a-b lie within the box?
        private static bool SegmentInBox(P a, P b, Box box)
        {
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - box.MinX, box.MaxX - a.X, a.Y - box.MinY, box.MaxY - a.Y };
            for (int i = 0; i < 4; i++)
            {
                if (p[i] == 0)
                {
                    if (q[i] < 0) return false;
                }
                else
                {
                    double t = q[i] / p[i];
                    if (p[i] < 0) t0 = Math.Max(t0, t);
                    else t1 = Math.Min(t1, t);
                    if (t0 > t1) return false;
                }
            }
            return true;
        }

        // even-odd rule
        private static bool Inside(P p, List<P> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                    && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
