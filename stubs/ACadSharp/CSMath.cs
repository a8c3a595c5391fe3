// Stand-in for CSMath (the maths package ACadSharp builds on), which the registry does not serve.
// Only the 2D/3D points ObriZa's DXF export and import use.
namespace CSMath
{
    public readonly record struct XY(double X, double Y);

    public readonly record struct XYZ(double X, double Y, double Z)
    {
        public static XYZ AxisZ => new(0, 0, 1);
    }
}
