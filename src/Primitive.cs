/*
 * Holds an item's position and rotation and turns it around a pivot, with optional snapping.
 * PrepareForManipulation seeds Tangle from angle, RotateAround adds raw steps to Tangle, and angle
 * follows Tangle minus GetSnap's offset.
 */
using System;


namespace ObriZa
{
    public class Primitive : RenderObj
    {
        public Vec2f pos = new Vec2f();
        public BoundingRect boundingRect = new BoundingRect();
        public float angle = 0;
        public float Tangle = 0;
        public string GRBID;
        public bool selected = false, highlighted = false;

        public (bool, float) GetSnap()
        {
            float t = Tangle;
            // The start value of 720 lets the first snap point win. Snapping happens only within 5
            // degrees: Tangle 93 against a snap point of 90 gives (true, 3).
            float closestTotal = 720;
            float close = 0;
            foreach (float f in GlobalSettings.AngleSnapPoints)
            {
                var diff = GetAngleDifference(f, t);
                if (Math.Abs(diff) < Math.Abs(closestTotal))
                {
                    closestTotal = diff;
                }
            }
            if (Math.Abs(closestTotal) < 5)
            {
                close = closestTotal;
                return (true, close);
            }
            else
            {
                return (false, 0);
            }
        }

        public float GetAngleDifference(float a, float b)
        {
            float diff = b - a;
            // Wraps the difference once into the range -180..180, so a=350 and b=10 give -340,
            // then 20.
            diff += diff > 180 ? -360 : diff < -180 ? 360 : 0;
            return diff;
        }

        public void RotateAround(Vec2f p, float a, bool snap)
        {
            Tangle += a;
            float diff = Tangle - angle;
            // From angle 88 with a=5, Tangle becomes 93, the snap offset is 3, diff is 2, and
            // angle ends at 90; pos still turns by the raw step a.
            if (snap) { var sn = GetSnap(); if (sn.Item1) { diff = diff - sn.Item2; } }
            var between = pos - p;
            var turned = between.RotateByDegrees(a);
            pos = pos + turned - between;
            angle += diff;
        }
        public void PrepareForManipulation()
        {
            Tangle = angle;
        }
    }
}
