using System.Globalization;

namespace Dratarel.SNav;

/// <summary>
/// The messages, units and formats. Each is a settable property, so a host can reassign one.
/// </summary>
public sealed class SNavTexts
{
    /// <summary>Distances in feet and miles, speeds and limits in mph.</summary>
    public bool Miles { get; set; }

    /// <summary>The button that takes the offered route.</summary>
    public string Take { get; set; } = "Take";

    /// <summary>The button that keeps the current route.</summary>
    public string Keep { get; set; } = "Keep";

    /// <summary>The heading of a speed-limit sign in miles.</summary>
    public string SpeedLimitSign { get; set; } = "SPEED LIMIT";

    /// <summary>The speed-limit badge's name.</summary>
    public string SpeedLimit { get; set; } = "Speed limit";

    /// <summary>The banner while off the route.</summary>
    public string ReturnToRoute { get; set; } = "Return to the route";

    /// <summary>The banner's tag for a route made without a connection.</summary>
    public string Offline { get; set; } = "Offline";

    /// <summary>The choice that completes a stop.</summary>
    public string Done { get; set; } = "Done";

    /// <summary>The choice that skips a stop.</summary>
    public string Skip { get; set; } = "Skip";

    /// <summary>The toggle that unfolds a card.</summary>
    public string Expand { get; set; } = "Expand";

    /// <summary>The toggle that folds a card.</summary>
    public string Collapse { get; set; } = "Collapse";

    /// <summary>The voice button while the voice is on.</summary>
    public string VoiceOn { get; set; } = "Voice on";

    /// <summary>The voice button while the voice is off.</summary>
    public string VoiceOff { get; set; } = "Voice off";

    /// <summary>The exit button.</summary>
    public string Exit { get; set; } = "Exit";

    /// <summary>A count of orders.</summary>
    public Func<int, string> Orders { get; set; } = n => n == 1 ? "1 order" : $"{n} orders";

    /// <summary>A count of the stops left.</summary>
    public Func<int, string> StopsLeft { get; set; } = n => n == 1 ? "1 stop left" : $"{n} stops left";

    /// <summary>An offered route: its name and the minutes it saves.</summary>
    public Func<string, int, string> Offer { get; set; } = (name, sooner) => $"{name}: {sooner} min sooner";

    /// <summary>An alternative: its name and the minutes it takes more (or, negative, less).</summary>
    public Func<string, int, string> Alternative { get; set; } = (name, more) => $"{name} ({more:+0;-0;+0} min)";

    /// <summary>The card between rides, with the speed.</summary>
    public Func<string, string> FreeDrive { get; set; } = speed => $"Free drive · {speed}";

    /// <summary>The time of arrival.</summary>
    public Func<DateTimeOffset, string> Eta { get; set; } = t => t.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>The distance and minutes left.</summary>
    public Func<string, int, string> Left { get; set; } = (distance, minutes) => $"{distance} · {minutes} min";

    /// <summary>The run-ended card: the stops done and skipped.</summary>
    public Func<int, int, string> RunEnded { get; set; } = (done, skipped) => $"Run ended: {done} done, {skipped} skipped";

    /// <summary>The approach card's title.</summary>
    public Func<string, string> Approaching { get; set; } = stop => $"Approaching {stop}";

    /// <summary>The arrival sheet's title.</summary>
    public Func<string, string> Arrived { get; set; } = place => $"Arrived at {place}";

    /// <summary>The prompt for a stop left while still open.</summary>
    public Func<string, string> LeftOpen { get; set; } = stop => $"You left {stop}. Was it done?";

    /// <summary>A distance in metres, in the units <see cref="Miles"/> picks.</summary>
    public string Distance(double meters)
    {
        var feet = meters / 0.3048;
        return Miles
            ? feet < 1000 ? Format("{0:0} ft", feet) : Format("{0:0.0} mi", meters / 1609.344)
            : meters < 1000 ? Format("{0:0} m", meters) : Format("{0:0.0} km", meters / 1000);
    }

    /// <summary>A speed in metres per second, in the units <see cref="Miles"/> picks.</summary>
    public string Speed(double metersPerSecond)
        => Miles ? Format("{0:0} mph", metersPerSecond * 3600 / 1609.344) : Format("{0:0} km/h", metersPerSecond * 3.6);

    static string Format(string format, double value) => string.Format(CultureInfo.InvariantCulture, format, value);
}
