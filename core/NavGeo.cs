namespace Dratarel.SNav;

/// <summary>Distances and bearings on the earth, shared by the core classes.</summary>
internal static class NavGeo
{
    const double EarthRadius = 6_371_000;

    /// <summary>The metres in one degree of latitude.</summary>
    public const double MetersPerDegree = EarthRadius * Math.PI / 180;

    static double Rad(double deg) => deg * Math.PI / 180;

    /// <summary>The haversine distance in metres.</summary>
    public static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>The initial bearing from the first point to the second, in degrees from 0 to 360.</summary>
    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        var dLon = Rad(lon2 - lon1);
        var y = Math.Sin(dLon) * Math.Cos(Rad(lat2));
        var x = Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2)) - Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(dLon);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>
    /// Projects the position on the segment from a to b in a flat frame around the position:
    /// the fraction of the segment (0 to 1) and the nearest point on it.
    /// </summary>
    public static (double T, NavPoint Nearest) Project(NavPoint a, NavPoint b, double lat, double lon)
    {
        var k = Math.Cos(Rad(lat)); // a degree of longitude shrinks away from the equator
        double ax = (a.Lon - lon) * k, ay = a.Lat - lat, bx = (b.Lon - lon) * k, by = b.Lat - lat;
        double dx = bx - ax, dy = by - ay, len = dx * dx + dy * dy;
        var t = len == 0 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / len, 0, 1);
        return (t, new(a.Lat + t * (b.Lat - a.Lat), a.Lon + t * (b.Lon - a.Lon)));
    }
}
