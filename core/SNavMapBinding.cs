namespace Dratarel.SNav;

/// <summary>Shows the route's line on a map and keeps the map on the fix.</summary>
public sealed class SNavMapBinding : IDisposable
{
    readonly INavMap map;
    readonly NavController controller;
    NavRoute? shown;
    NavFix? followed;

    /// <summary>Binds the map to the controller once attached.</summary>
    public SNavMapBinding(INavMap map, NavController controller)
    {
        this.map = map;
        this.controller = controller;
    }

    /// <summary>Shows the current route's line, or none, and from then on each new route and fix.</summary>
    public async Task AttachAsync()
    {
        shown = controller.Route;
        await map.ShowRouteAsync(shown?.Points ?? []);
        controller.Changed += OnChanged;
    }

    async void OnChanged(object? sender, EventArgs e)
    {
        if (!ReferenceEquals(controller.Route, shown))
        {
            shown = controller.Route;
            await map.ShowRouteAsync(shown?.Points ?? []);
        }

        if (controller.Fix is { } fix && !ReferenceEquals(fix, followed))
        {
            followed = fix;
            await map.FollowAsync(fix);
        }
    }

    /// <summary>Leaves the controller.</summary>
    public void Dispose() => controller.Changed -= OnChanged;
}
