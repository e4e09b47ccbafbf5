namespace Dratarel.SNav.Tests;

/// <summary>
/// A route due north along longitude 0: points every 0.01° (about 1112 m), a maneuver at each,
/// two stops sharing the middle point and one at the end. The fakes record what they are asked.
/// </summary>
static class Fixtures
{
    public const double Segment = 1111.95;
    public static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    public static readonly NavStop Bakery = new("s1", "Bakery", 0.01, 0, ["o1", "o2"]);
    public static readonly NavStop Kiosk = new("s2", null, 0.01, 0, []);
    public static readonly NavStop Florist = new("s3", "Florist", 0.02, 0, ["o3"]);

    public static NavRoute Route(string name = "Main", double seconds = 240, bool offline = false, NavStop[]? stops = null) => new(
        name,
        [new(0, 0), new(0.01, 0), new(0.02, 0)],
        [
            new(0, "Head north", SpeedLimitKmh: 50),
            new(1, "Take exit 12", Exit: "12", Toward: "Harbour", Lanes: [new(NavLaneArrow.Straight, false), new(NavLaneArrow.Right, true)], SpeedLimitKmh: 100),
            new(2, "Arrive"),
        ],
        stops ?? [Bakery, Kiosk, Florist],
        seconds,
        offline);

    /// <summary>A fix on longitude <paramref name="lon"/>, <paramref name="seconds"/> after T0.</summary>
    public static NavFix Fix(double lat, double lon = 0, double speed = 10, double heading = 0, double seconds = 0)
        => new(lat, lon, speed, heading, T0.AddSeconds(seconds));
}

sealed class FakeSpeech : INavSpeech
{
    public List<string> Said { get; } = [];
    public void Speak(string text) => Said.Add(text);
}

sealed class FakeMap : INavMap
{
    public List<string> Calls { get; } = [];
    public Task ShowRouteAsync(IReadOnlyList<NavPoint> line) { Calls.Add($"line {line.Count}"); return Task.CompletedTask; }
    public Task FollowAsync(NavFix fix) { Calls.Add($"follow {fix.Lat}"); return Task.CompletedTask; }
}

sealed class FakeOfflineMaps : INavOfflineMaps
{
    public Dictionary<string, (double South, double West, double North, double East)> Boxes { get; } = [];
    public void Keep(string id, double south, double west, double north, double east) => Boxes.Add(id, (south, west, north, east));
    public void Drop(string id) => Assert.True(Boxes.Remove(id));
}

sealed class FakeMotion : INavMotionSource
{
    public bool Reduced { get; set; }
}
