/*
 * Small enums for plans: dot shapes, polygon kinds, map coordinate systems, page orientation and
 * dot types.
 */
namespace ObriZa;

public enum DotShape
{
    circle = 0,
    square = 1
}

public enum PolygonType
{
    none = 0,
    house = 1,
    houseExtension = 2,
    road = 3,
    DWA = 4
}

public enum MapVecType
{
    Lambert72 = 0,
    LngLat = 1
}

internal enum PageOrientation
{
    hor = 0,
    vert = 1
}

public enum DotType
{
    line,
    wall
}
