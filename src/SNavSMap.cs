using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dratarel.SMap.Wpf;

namespace Dratarel.SNav.Wpf;

/// <summary>The SMap control as the binding's map.</summary>
public sealed class SNavSMapMap : INavMap
{
    readonly SMapView map;

    /// <summary>Hands each call to the map.</summary>
    public SNavSMapMap(SMapView map) => this.map = map;

    /// <summary>Draws the line as the map's route.</summary>
    public Task ShowRouteAsync(IReadOnlyList<NavPoint> line) => map.SetLineAsync("route", [.. line.Select(p => (p.Lat, p.Lon))]);

    /// <summary>Centres the map on the fix, turned to its heading.</summary>
    public Task FollowAsync(NavFix fix) => map.SetCenterAsync(fix.Lat, fix.Lon, fix.Heading);
}

/// <summary>The SMap control's offline regions as the corridor's store.</summary>
public sealed class SNavSMapOffline : INavOfflineMaps
{
    readonly SMapView map;

    /// <summary>Hands each call to the map.</summary>
    public SNavSMapOffline(SMapView map) => this.map = map;

    /// <summary>Saves the box as a region.</summary>
    public void Keep(string id, double south, double west, double north, double east) => map.SaveRegion(id, south, west, north, east);

    /// <summary>Deletes the region.</summary>
    public void Drop(string id) => map.DeleteRegion(id);
}
