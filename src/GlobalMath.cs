using System;

namespace ObriZa
{
    public static class GlobalMath
    {
        /// <summary>Signed angle in radians from b to a, in the turning sense of Vec2f.RotateByDegrees.</summary>
        public static float GetAlpha(Vec2f a, Vec2f b)
        {
            return MathF.Atan2(a.y, a.x) - MathF.Atan2(b.y, b.x);
        }

        public static float Rad2Deg(float rad)
        {
            return rad * 180f / MathF.PI;
        }
    }
}
