namespace Dratarel.SNav;

/// <summary>The speed-limit badge: the limit in km/h or mph, and whether the fix is faster.</summary>
public record SNavSpeedLimitBadge(string Value, bool Miles, bool Speeding);

/// <summary>
/// What the banner, the offer row, the alternatives row and the bottom card show. A ride is a
/// route that is not finished, with a fix.
/// </summary>
public sealed class SNavGuidance : IDisposable
{
    readonly NavController controller;
    NavRoute? chimed;                       // the last offered route, so each new one chimes once

    /// <summary>Follows the controller; the texts are given, or the defaults.</summary>
    public SNavGuidance(NavController controller, SNavTexts? texts = null)
    {
        this.controller = controller;
        Texts = texts ?? new();
        controller.Changed += OnChanged;
    }

    /// <summary>Raised on every change of the controller.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised when a new route is offered.</summary>
    public event EventHandler? Chime;

    /// <summary>The messages.</summary>
    public SNavTexts Texts { get; }

    bool Ride => controller is { Route: not null, Fix: not null, Finished: false };

    bool OffRoute => controller.ReturnBearing != null;

    /// <summary>The next maneuver in a ride on the route.</summary>
    NavManeuver? Maneuver => Ride && !OffRoute ? controller.Next : null;

    /// <summary>Whether the banner shows: in a ride.</summary>
    public bool ShowBanner => Ride;

    /// <summary>Whether the bottom card shows the ride: in a ride.</summary>
    public bool ShowCard => Ride;

    /// <summary>The next maneuver's text, or the request to return while off the route.</summary>
    public string Banner => !Ride ? "" : OffRoute ? Texts.ReturnToRoute : controller.Next?.Text ?? "";

    /// <summary>The distance to the next maneuver.</summary>
    public string? BannerDistance => Maneuver == null ? null : Texts.Distance(controller.ToNext);

    /// <summary>The next maneuver's exit number.</summary>
    public string? ExitNumber => Maneuver?.Exit;

    /// <summary>Where the next maneuver leads.</summary>
    public string? Toward => Maneuver?.Toward;

    /// <summary>The next maneuver's lanes.</summary>
    public IReadOnlyList<NavLane>? Lanes => Maneuver?.Lanes;

    /// <summary>The way back to the route against the fix's heading, 0 to 360 degrees, while off it.</summary>
    public double? ReturnArrowDeg => Ride && controller.ReturnBearing is { } b ? ((b - controller.Fix!.Heading) % 360 + 360) % 360 : null;

    /// <summary>The offline tag, while the ride's route was made without a connection.</summary>
    public string? OfflineText => Ride && controller.Route!.Offline ? Texts.Offline : null;

    /// <summary>The offered route.</summary>
    public NavRoute? Offer => controller.Offered;

    /// <summary>The offered route's name and the minutes it saves.</summary>
    public string? OfferText => Offer is { } o ? Texts.Offer(o.Name, Minutes(controller.RemainingSeconds - o.Seconds)) : null;

    /// <summary>Takes the offered route.</summary>
    public void Take() => controller.Take();

    /// <summary>Keeps the current route.</summary>
    public void Keep() => controller.Keep();

    /// <summary>The alternative routes.</summary>
    public IReadOnlyList<NavAlternative> Alternatives => controller.Alternatives;

    /// <summary>The alternative's name and its minutes against the current route.</summary>
    public string AlternativeLabel(NavAlternative a) => Texts.Alternative(a.Route.Name, Minutes(a.Route.Seconds - (controller.Route?.Seconds ?? 0)));

    /// <summary>Switches to the alternative.</summary>
    public void Choose(NavAlternative a) => controller.Choose(a);

    /// <summary>The limit of the leg being driven, in a ride.</summary>
    public SNavSpeedLimitBadge? SpeedLimit => Ride && controller.Leg?.SpeedLimitKmh is { } kmh
        ? new(Math.Round(Texts.Miles ? kmh / 1.609344 : kmh).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Texts.Miles, controller.Fix!.Speed * 3.6 > kmh)
        : null;

    /// <summary>A fix and no route.</summary>
    public bool FreeDrive => controller is { Route: null, Fix: not null };

    /// <summary>The free-drive line with the speed.</summary>
    public string? FreeDriveText => FreeDrive ? Texts.FreeDrive(Texts.Speed(controller.Fix!.Speed)) : null;

    /// <summary>The time of arrival, in a ride.</summary>
    public string? EtaText => Ride ? Texts.Eta(controller.Now.AddSeconds(controller.RemainingSeconds)) : null;

    /// <summary>The distance and minutes left, in a ride.</summary>
    public string? LeftText => Ride ? Texts.Left(Texts.Distance(controller.Remaining), Minutes(controller.RemainingSeconds)) : null;

    /// <summary>The first open stop's name, else its id, in a ride.</summary>
    public string? StopText => Ride && controller.OpenStops is [var s, ..] ? s.Name ?? s.Id : null;

    /// <summary>The count of open stops in a ride, else "".</summary>
    public string StopsLeftText => Ride && controller.OpenStops.Count is > 0 and var n ? Texts.StopsLeft(n) : "";

    static int Minutes(double seconds) => (int)Math.Round(seconds / 60);

    void OnChanged(object? sender, EventArgs e)
    {
        if (controller.Offered is { } offered && !ReferenceEquals(offered, chimed))
        {
            chimed = offered;
            Chime?.Invoke(this, EventArgs.Empty);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Leaves the controller.</summary>
    public void Dispose() => controller.Changed -= OnChanged;
}
