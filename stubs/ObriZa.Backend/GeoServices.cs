// Stand-in for the public Flemish geo services (WMTS, geolocation, parcels, GRB WFS) the client calls.
public static class GeoServices
{
    public static void Map(WebApplication app)
    {
    }
}
