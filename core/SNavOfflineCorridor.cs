namespace Dratarel.SNav;

/// <summary>
/// Keeps the map of the route's corridor for use without a connection: one box per segment of the
/// line, widened on every side, kept as "corridor/0", "corridor/1", …
/// </summary>
public sealed class SNavOfflineCorridor : IDisposable
{
    const double WidenMeters = 1000;

    readonly NavController controller;
    readonly INavOfflineMaps maps;
    NavRoute? route;
    int kept;

    /// <summary>Keeps the controller's corridor in the maps once attached.</summary>
    public SNavOfflineCorridor(NavController controller, INavOfflineMaps maps)
    {
        this.controller = controller;
        this.maps = maps;
    }

    /// <summary>Keeps the current route's corridor, and each new route's from then on.</summary>
    public void Attach()
    {
        Keep();
        controller.Changed += OnChanged;
    }

    void OnChanged(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(controller.Route, route)) Keep();
    }

    /// <summary>Drops the old boxes and keeps the current route's.</summary>
    void Keep()
    {
        Drop();
        route = controller.Route;
        var points = route?.Points ?? [];
        for (; kept + 1 < points.Count; kept++)
        {
            NavPoint a = points[kept], b = points[kept + 1];
            double south = Math.Min(a.Lat, b.Lat), north = Math.Max(a.Lat, b.Lat);
            var dLat = WidenMeters / NavGeo.MetersPerDegree;
            // a degree of longitude is narrowest at the latitude farthest from the equator
            var dLon = dLat / Math.Cos(Math.Max(Math.Abs(south), Math.Abs(north)) * Math.PI / 180);
            maps.Keep($"corridor/{kept}", south - dLat, Math.Min(a.Lon, b.Lon) - dLon, north + dLat, Math.Max(a.Lon, b.Lon) + dLon);
        }
    }

    void Drop()
    {
        for (; kept > 0; kept--) maps.Drop($"corridor/{kept - 1}");
    }

    /// <summary>Leaves the controller and drops what was kept.</summary>
    public void Dispose()
    {
        controller.Changed -= OnChanged;
        Drop();
    }
}
