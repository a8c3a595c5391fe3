using System;
using System.Text;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace ObriZa
{
    /// <summary>
    /// A 2-D vector in world units (float). A class, so objects can share and move one position.
    /// Saved as {"x":..,"y":..}.
    /// </summary>
    public class Vec2f
    {
        public float x;
        public float y;

        public Vec2f()
        {
        }

        public Vec2f(float _x, float _y)
        {
            x = _x;
            y = _y;
        }

        public Vec2f(string json)
        {
            JObject data = JObject.Parse(json);
            x = DataHelpers.GetFloat(data, "x", 0f);
            y = DataHelpers.GetFloat(data, "y", 0f);
        }

        public static Vec2f operator +(Vec2f a, Vec2f b) => new Vec2f(a.x + b.x, a.y + b.y);
        public static Vec2f operator -(Vec2f a, Vec2f b) => new Vec2f(a.x - b.x, a.y - b.y);
        public static Vec2f operator *(Vec2f a, float f) => new Vec2f(a.x * f, a.y * f);
        /// <summary>Component-wise, e.g. a size times a DPI scale per axis.</summary>
        public static Vec2f operator *(Vec2f a, Vec2f b) => new Vec2f(a.x * b.x, a.y * b.y);
        public static Vec2f operator /(Vec2f a, float f) => new Vec2f(a.x / f, a.y / f);

        /// <summary>Equal when both are null or both components match.</summary>
        public static bool operator ==(Vec2f a, Vec2f b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            return a.x == b.x && a.y == b.y;
        }

        public static bool operator !=(Vec2f a, Vec2f b) => !(a == b);

        public override bool Equals(object obj) => obj is Vec2f v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y);

        public float GetLengthSquared() => x * x + y * y;

        public float GetLengthF() => MathF.Sqrt(x * x + y * y);

        public double GetLengthD() => Math.Sqrt((double)x * x + (double)y * y);

        /// <summary>A zero vector stays zero.</summary>
        public Vec2f Normalized()
        {
            float l = GetLengthF();
            return l == 0 ? new Vec2f() : new Vec2f(x / l, y / l);
        }

        /// <summary>Turned a quarter turn: (x, y) gives (-y, x).</summary>
        public Vec2f Perpendicular() => new Vec2f(-y, x);

        /// <summary>Returns a new vector turned by deg degrees (positive turns x towards y).</summary>
        public Vec2f RotateByDegrees(float deg)
        {
            double r = deg * Math.PI / 180.0;
            double c = Math.Cos(r), s = Math.Sin(r);
            return new Vec2f((float)(x * c - y * s), (float)(x * s + y * c));
        }

        /// <summary>Angle from the x axis in radians, -pi..pi.</summary>
        public float GetAngle() => MathF.Atan2(y, x);

        public Vec2f FlippedY() => new Vec2f(x, -y);

        public SKPoint ToSKPoint() => new SKPoint(x, y);

        public JObject ToJObject() => new JObject { ["x"] = x, ["y"] = y };

        public void AppendJson(StringBuilder sb)
        {
            sb.Append("{\"x\":");
            JsonStreamWriter.WriteFloat(sb, x);
            sb.Append(",\"y\":");
            JsonStreamWriter.WriteFloat(sb, y);
            sb.Append('}');
        }

        public static float DotProduct(Vec2f a, Vec2f b) => a.x * b.x + a.y * b.y;

        /// <summary>
        /// Where segment a1-a2 crosses segment b1-b2, as a fraction of a1-a2 (0 at a1, 1 at a2);
        /// null when the segments do not cross or are parallel.
        /// </summary>
        public static float? IntersectPercent(Vec2f a1, Vec2f a2, Vec2f b1, Vec2f b2)
        {
            Vec2f r = a2 - a1;
            Vec2f s = b2 - b1;
            float denom = r.x * s.y - r.y * s.x;
            if (denom == 0) return null;
            Vec2f q = b1 - a1;
            float t = (q.x * s.y - q.y * s.x) / denom;
            float u = (q.x * r.y - q.y * r.x) / denom;
            if (t < 0 || t > 1 || u < 0 || u > 1) return null;
            return t;
        }

        /// <summary>
        /// Crossing point of the infinite lines through a1-a2 and b1-b2; null for parallel lines.
        /// </summary>
        public static Vec2f Intersection(Vec2f a1, Vec2f a2, Vec2f b1, Vec2f b2)
        {
            Vec2f r = a2 - a1;
            Vec2f s = b2 - b1;
            float denom = r.x * s.y - r.y * s.x;
            if (denom == 0) return null;
            Vec2f q = b1 - a1;
            return a1 + r * ((q.x * s.y - q.y * s.x) / denom);
        }

        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
