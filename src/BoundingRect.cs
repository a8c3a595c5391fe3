/*
 * Holds polygon corners as a point list and tests overlap: IsIntersecting runs a separating-axis
 * test between two point sets, and its overload tests a point against a min/max box. GetAABB folds
 * the points into an AABB, which starts from ResetMinMax's inverted extremes so that the first
 * point sets both corners; isValid records whether any point was absorbed.
 */
using System;
using System.Collections.Generic;

namespace ObriZa
{
    public class BoundingRect
    {
        public List<Vec2f> Points = new List<Vec2f>();

        /// <summary>
        /// Each edge of either polygon gives a candidate axis, and the shapes are apart if any axis
        /// shows their projected intervals apart. Intervals that only touch count as overlap
        /// because the comparisons are strict.
        /// </summary>
        public static bool IsIntersecting(BoundingRect a, BoundingRect b)
        {
            // Separating axis test
            foreach (BoundingRect x in new BoundingRect[] { a, b })
            {
                for (int i = 0; i < x.Points.Count; i++)
                {
                    int n = (i + 1) % x.Points.Count;
                    var p1 = x.Points[i];
                    var p2 = x.Points[n];

                    // The normal is (dy, -dx), so an edge from (0,0) to (1,0) gives (0,-1). It is
                    // left unnormalised because only the order of projections matters.
                    Vec2f normal = new Vec2f(p2.y - p1.y, p1.x - p2.x);

                    double? minA = null, maxA = null;
                    foreach (Vec2f p in a.Points)
                    {
                        float projected = normal.x * p.x + normal.y * p.y;
                        if (minA == null || projected < minA)
                            minA = projected;

                        if (maxA == null || projected > maxA)
                            maxA = projected;
                    }

                    double? minB = null, maxB = null;
                    foreach (Vec2f p in b.Points)
                    {
                        float projected = normal.x * p.x + normal.y * p.y;
                        if (minB == null || projected < minB)
                            minB = projected;

                        if (maxB == null || projected > maxB)
                            maxB = projected;
                    }

                    // An empty point list leaves its bounds null, and lifted comparisons with null
                    // are false, so such an axis never separates.
                    if (maxA < minB || maxB < minA)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Item1 is the min corner and Item2 the max corner, and the test is strict. With min
        /// (0,0), max (10,10) and pos (10,5), first.x is 10, which is not below 10, so the result
        /// is false.
        /// </summary>
        public static bool IsIntersecting((Vec2f, Vec2f) minmax, Vec2f pos)
        {
            Vec2f first = pos - minmax.Item1;
            Vec2f second = minmax.Item2 - minmax.Item1;
            if (first.x < second.x && first.y < second.y && first.x > 0 && first.y > 0)
                return true;
            return false;
        }

        public AABB GetAABB()
        {
            AABB aABB = new AABB();
            // With no points the loop never runs, so the corners stay inverted and isValid stays
            // false.
            aABB.ResetMinMax();
            foreach (var point in Points)
            {
                aABB.min.x = Math.Min(aABB.min.x, point.x);
                aABB.min.y = Math.Min(aABB.min.y, point.y);
                aABB.max.x = Math.Max(aABB.max.x, point.x);
                aABB.max.y = Math.Max(aABB.max.y, point.y);
                aABB.isValid = true;
            }
            return aABB;
        }
}

public class AABB
{
    public Vec2f min;
    public Vec2f max;
    public bool isValid;
    public void ResetMinMax()
    {
        min = new Vec2f(float.MaxValue, float.MaxValue);
        max = new Vec2f(float.MinValue, float.MinValue);
        isValid = false;
    }

    /// <summary>
    /// A box fresh from ResetMinMax leaves this one unchanged, since its min is float.MaxValue and
    /// its max float.MinValue.
    /// </summary>
    public void Absorb(AABB b)
    {
        min.x = Math.Min(min.x, b.min.x);
        min.y = Math.Min(min.y, b.min.y);
        max.x = Math.Max(max.x, b.max.x);
        max.y = Math.Max(max.y, b.max.y);
        if (b.isValid) { isValid = true; }
    }

    public Vec2f GetCenter()
    {
        if (isValid)
            return (max + min) / 2;
        return new Vec2f();
    }

    public Vec2f GetSize()
    {
        if (isValid)
            return max - min;
        return new Vec2f();
    }
}

public class RenderObj
{
    public int renderOrder;
}
}
