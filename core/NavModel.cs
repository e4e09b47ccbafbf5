namespace Dratarel.SNav;

/// <summary>A point of a route's line, in degrees.</summary>
public readonly record struct NavPoint(double Lat, double Lon);

/// <summary>A position fix: speed in metres per second, heading in degrees clockwise from north.</summary>
public record NavFix(double Lat, double Lon, double Speed, double Heading, DateTimeOffset Time);

/// <summary>A delivery stop and the orders handed over there.</summary>
public record NavStop(string Id, string? Name, double Lat, double Lon, IReadOnlyList<string> OrderIds);

/// <summary>The arrow painted on a lane.</summary>
public enum NavLaneArrow { Straight, SlightRight, Right, SharpRight, UTurn, SharpLeft, Left, SlightLeft }

/// <summary>One lane of the banner's strip; highlighted lanes lead to the next maneuver.</summary>
public record NavLane(NavLaneArrow Arrow, bool Highlighted)
{
    /// <summary>The arrow's turn from straight ahead, in degrees: right is positive, left negative.</summary>
    // The enum runs clockwise in 45° steps, and past the U-turn the steps count back from -180.
    public double ArrowAngle => (int)Arrow <= (int)NavLaneArrow.UTurn ? (int)Arrow * 45 : ((int)Arrow - 8) * 45;
}

/// <summary>
/// A maneuver at <paramref name="Point"/>, an index into the route's points. Its speed limit holds
/// from this maneuver on.
/// </summary>
public record NavManeuver(
    int Point,
    string Text,
    string? Exit = null,
    string? Toward = null,
    IReadOnlyList<NavLane>? Lanes = null,
    double? SpeedLimitKmh = null);

/// <summary>
/// A route: its line, maneuvers and stops, and the router's time for all of it in seconds.
/// <paramref name="Offline"/> marks a route made without a connection.
/// </summary>
public record NavRoute(
    string Name,
    IReadOnlyList<NavPoint> Points,
    IReadOnlyList<NavManeuver> Maneuvers,
    IReadOnlyList<NavStop> Stops,
    double Seconds,
    bool Offline = false);

/// <summary>An alternative route, indexed in the order it was given.</summary>
public record NavAlternative(int Index, NavRoute Route);

/// <summary>The host's GPS: raises <see cref="Fix"/> between <see cref="Start"/> and <see cref="Stop"/>.</summary>
public interface INavPositionSource
{
    /// <summary>A new position.</summary>
    event EventHandler<NavFix>? Fix;

    /// <summary>Starts raising fixes.</summary>
    void Start();

    /// <summary>Stops raising fixes.</summary>
    void Stop();
}

/// <summary>Whether the user asked for reduced motion.</summary>
public interface INavMotionSource
{
    /// <summary>true when animations are to be avoided.</summary>
    bool Reduced { get; }
}

/// <summary>A speech output.</summary>
public interface INavSpeech
{
    /// <summary>Speaks the text.</summary>
    void Speak(string text);
}

/// <summary>A map that shows a route's line and follows the fix.</summary>
public interface INavMap
{
    /// <summary>Shows the line; an empty line shows none.</summary>
    Task ShowRouteAsync(IReadOnlyList<NavPoint> line);

    /// <summary>Centres the map on the fix, turned to its heading.</summary>
    Task FollowAsync(NavFix fix);
}

/// <summary>A map's store of regions kept for use without a connection.</summary>
public interface INavOfflineMaps
{
    /// <summary>Keeps the box under the id.</summary>
    void Keep(string id, double south, double west, double north, double east);

    /// <summary>Drops the box kept under the id.</summary>
    void Drop(string id);
}
