namespace Dratarel.SNav;

/// <summary>
/// The controller the host feeds: the route, its alternatives and offers, the fixes, and the
/// stops done or skipped. It locates each fix on the route's line. All calls come on one thread.
/// </summary>
public sealed class NavController
{
    /// <summary>Farther than this from the line, the fix is off the route.</summary>
    public const double OffRouteMeters = 50;

    /// <summary>Within this of the line's end, a route without stops is finished.</summary>
    public const double ArriveMeters = 30;

    readonly List<NavStop> done = [];
    readonly List<(NavStop Stop, string? Reason)> skipped = [];
    double[] along = [];                    // the distance along the line to each of the route's points

    /// <summary>Raised after every call that changes the state.</summary>
    public event EventHandler? Changed;

    /// <summary>The route being driven, or <c>null</c>.</summary>
    public NavRoute? Route { get; private set; }

    /// <summary>The alternatives given at <see cref="Start"/>, indexed in order.</summary>
    public IReadOnlyList<NavAlternative> Alternatives { get; private set; } = [];

    /// <summary>The route the host's router offers, or <c>null</c>.</summary>
    public NavRoute? Offered { get; private set; }

    /// <summary>The last fix; it outlives the run.</summary>
    public NavFix? Fix { get; private set; }

    /// <summary>The time of the last fix, moved on by <see cref="Advance"/>.</summary>
    public DateTimeOffset Now { get; private set; }

    /// <summary>The first maneuver ahead.</summary>
    public NavManeuver? Next { get; private set; }

    /// <summary>The last maneuver passed: its speed limit applies.</summary>
    public NavManeuver? Leg { get; private set; }

    /// <summary>Metres along the line to <see cref="Next"/>.</summary>
    public double ToNext { get; private set; }

    /// <summary>Metres along the line to its end.</summary>
    public double Remaining { get; private set; }

    /// <summary>The router's time for what remains, in seconds.</summary>
    public double RemainingSeconds => along.Length == 0 || along[^1] == 0 ? 0 : Route!.Seconds * Remaining / along[^1];

    /// <summary>The bearing from the fix back to the nearest point of the line, while the fix is off the route.</summary>
    public double? ReturnBearing { get; private set; }

    /// <summary>The stops completed in this run.</summary>
    public IReadOnlyList<NavStop> Done => done;

    /// <summary>The stops skipped in this run, with their reasons.</summary>
    public IReadOnlyList<(NavStop Stop, string? Reason)> Skipped => skipped;

    /// <summary>The route's stops neither done nor skipped, in route order.</summary>
    public IReadOnlyList<NavStop> OpenStops => Route == null ? [] : [.. Route.Stops.Where(s => !Resolved(s))];

    /// <summary>
    /// A route whose stops are all resolved, or, for a route without stops, whose end the fix has
    /// reached.
    /// </summary>
    public bool Finished => Route is { } r && (r.Stops.Count > 0
        ? r.Stops.All(Resolved)
        : Fix is { } f && r.Points.Count > 0 && NavGeo.Distance(f.Lat, f.Lon, r.Points[^1].Lat, r.Points[^1].Lon) <= ArriveMeters);

    /// <summary>Begins a run on the route, with its alternatives.</summary>
    public void Start(NavRoute route, IReadOnlyList<NavRoute>? alternatives = null)
    {
        done.Clear();
        skipped.Clear();
        Offered = null;
        Alternatives = alternatives == null ? [] : [.. alternatives.Select((r, i) => new NavAlternative(i, r))];
        SetRoute(route);
    }

    /// <summary>The host's router found another route.</summary>
    public void Offer(NavRoute route)
    {
        Offered = route;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switches to the offered route; the stops done and skipped are kept.</summary>
    public void Take()
    {
        if (Offered is not { } route) return;
        Offered = null;
        SetRoute(route);
    }

    /// <summary>Drops the offered route.</summary>
    public void Keep()
    {
        if (Offered == null) return;
        Offered = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switches to the alternative; the alternatives are cleared.</summary>
    public void Choose(NavAlternative alternative)
    {
        Alternatives = [];
        SetRoute(alternative.Route);
    }

    /// <summary>Marks the stop done.</summary>
    public void Complete(NavStop stop)
    {
        if (Resolved(stop)) return;
        done.Add(stop);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks the stop skipped, with the reason.</summary>
    public void Skip(NavStop stop, string? reason)
    {
        if (Resolved(stop)) return;
        skipped.Add((stop, reason));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Clears the run; the last fix stays.</summary>
    public void End()
    {
        done.Clear();
        skipped.Clear();
        Offered = null;
        Alternatives = [];
        Route = null;
        along = [];
        Locate();
    }

    /// <summary>Keeps the fix and locates it on the route.</summary>
    public void Update(NavFix fix)
    {
        Fix = fix;
        Now = fix.Time;
        Locate();
    }

    /// <summary>Moves the fix on at its speed between fixes, while it is on the route.</summary>
    public void Advance(TimeSpan elapsed)
    {
        if (Route == null || Fix is not { Speed: > 0 } fix || ReturnBearing != null) return;
        var meters = fix.Speed * elapsed.TotalSeconds;
        ToNext = Math.Max(0, ToNext - meters);
        Remaining = Math.Max(0, Remaining - meters);
        Now += elapsed;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    bool Resolved(NavStop stop) => done.Any(s => s.Id == stop.Id) || skipped.Any(s => s.Stop.Id == stop.Id);

    void SetRoute(NavRoute route)
    {
        Route = route;
        along = new double[route.Points.Count];
        for (var i = 1; i < along.Length; i++)
        {
            NavPoint a = route.Points[i - 1], b = route.Points[i];
            along[i] = along[i - 1] + NavGeo.Distance(a.Lat, a.Lon, b.Lat, b.Lon);
        }

        Locate();
    }

    /// <summary>Finds the nearest point of the line to the fix and what lies ahead of it, then raises Changed.</summary>
    void Locate()
    {
        Next = Leg = null;
        ToNext = Remaining = 0;
        ReturnBearing = null;
        if (Route is { } route && along.Length > 0)
        {
            var at = 0d;
            if (Fix is { } fix)
            {
                NavPoint nearest = route.Points[0];
                var best = NavGeo.Distance(fix.Lat, fix.Lon, nearest.Lat, nearest.Lon);
                for (var i = 0; i + 1 < along.Length; i++)
                {
                    var (t, p) = NavGeo.Project(route.Points[i], route.Points[i + 1], fix.Lat, fix.Lon);
                    var d = NavGeo.Distance(fix.Lat, fix.Lon, p.Lat, p.Lon);
                    if (d >= best) continue;
                    best = d;
                    nearest = p;
                    at = along[i] + t * (along[i + 1] - along[i]);
                }

                if (best > OffRouteMeters)
                    ReturnBearing = NavGeo.Bearing(fix.Lat, fix.Lon, nearest.Lat, nearest.Lon);
            }

            Remaining = along[^1] - at;
            foreach (var m in route.Maneuvers)
            {
                if (along[m.Point] > at) { Next = m; break; }
                Leg = m;
            }

            if (Next != null) ToNext = along[Next.Point] - at;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
