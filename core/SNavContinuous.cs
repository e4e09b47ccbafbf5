namespace Dratarel.SNav;

/// <summary>A stop and the distance to it from the fix, in metres.</summary>
public record SNavStep(NavStop Stop, double Meters);

/// <summary>A choice of the prompt: it completes the stop when <paramref name="Done"/>, else skips it.</summary>
public record SNavChoice(string Label, bool Done);

/// <summary>
/// The continuous run over the open stops: the approach card, the arrival sheet for the place the
/// fix is at, and the prompt for a stop left while still open.
/// </summary>
public sealed class SNavContinuous : IDisposable
{
    /// <summary>The next open stop is approached within this.</summary>
    public const double ApproachMeters = 500;

    readonly NavController controller;
    readonly Func<NavStop, string>? label;
    readonly HashSet<string> onceAwaiting = [];
    string? approached;                     // the last stop whose approach was said
    string? arrived;                        // the first stop of the place whose arrival was said

    /// <summary>Follows the controller; stops are named by the label, else their names, else their ids.</summary>
    public SNavContinuous(NavController controller, Func<NavStop, string>? label = null, SNavSpeaker? speaker = null, SNavTexts? texts = null)
    {
        this.controller = controller;
        this.label = label;
        Speaker = speaker;
        Texts = texts ?? new();
        controller.Changed += OnChanged;
    }

    /// <summary>Raised on every change of the controller and on every toggle.</summary>
    public event EventHandler? Changed;

    /// <summary>The messages.</summary>
    public SNavTexts Texts { get; }

    /// <summary>The voice that says the approach and arrival titles: the newest one.</summary>
    public SNavSpeaker? Speaker { get; set; }

    /// <summary>The stop's label, else its name, else its id.</summary>
    public string StopLabel(NavStop stop) => label?.Invoke(stop) ?? stop.Name ?? stop.Id;

    double Meters(NavStop stop) => controller.Fix is { } f ? NavGeo.Distance(f.Lat, f.Lon, stop.Lat, stop.Lon) : double.MaxValue;

    /// <summary>The open stops within <see cref="NavController.ArriveMeters"/>: the place the fix is at.</summary>
    public IReadOnlyList<NavStop> Awaiting => [.. controller.OpenStops.Where(s => Meters(s) <= NavController.ArriveMeters)];

    /// <summary>Whether the arrival sheet shows.</summary>
    public bool ShowArrival => Awaiting.Count > 0;

    /// <summary>The arrival sheet's title, named after the first stop of the place.</summary>
    public string? ArrivalTitle => Awaiting is [var first, ..] ? Texts.Arrived(StopLabel(first)) : null;

    /// <summary>Completes every stop of the place.</summary>
    public void CompletePlace()
    {
        foreach (var stop in Awaiting) controller.Complete(stop);
    }

    /// <summary>Skips every stop of the place, with the reason.</summary>
    public void SkipPlace(string? reason)
    {
        foreach (var stop in Awaiting) controller.Skip(stop, reason);
    }

    /// <summary>The first open stop while it is near and not yet reached.</summary>
    public SNavStep? Approach => controller.OpenStops is [var next, ..] && Meters(next) is var m && m <= ApproachMeters && m > NavController.ArriveMeters
        ? new(next, m)
        : null;

    /// <summary>Whether the approach card shows: an approach and no arrival.</summary>
    public bool ShowApproach => Approach != null && !ShowArrival;

    /// <summary>The approach card's title.</summary>
    public string? ApproachTitle => Approach is { } a ? Texts.Approaching(StopLabel(a.Stop)) : null;

    /// <summary>The distance to the approached stop, and its orders when it has any.</summary>
    public string? ApproachDetail => Approach is { } a
        ? Texts.Distance(a.Meters) + (a.Stop.OrderIds.Count > 0 ? " · " + Texts.Orders(a.Stop.OrderIds.Count) : "")
        : null;

    /// <summary>Whether the approach card is folded to its title.</summary>
    public bool ApproachCollapsed { get; private set; }

    /// <summary>Folds or unfolds the approach card.</summary>
    public void ToggleApproach()
    {
        ApproachCollapsed = !ApproachCollapsed;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    SNavStep? LeftStep => controller.OpenStops.FirstOrDefault(s => onceAwaiting.Contains(s.Id) && Meters(s) > NavController.ArriveMeters) is { } s
        ? new(s, Meters(s))
        : null;

    /// <summary>The first open stop that was reached and is left again; read only while <see cref="ShowPrompt"/>.</summary>
    public SNavStep Left => LeftStep ?? throw new InvalidOperationException("No open stop was left.");

    /// <summary>Whether the prompt for a stop left open shows.</summary>
    public bool ShowPrompt => LeftStep != null;

    /// <summary>The prompt's question.</summary>
    public string? PromptText => LeftStep is { } l ? Texts.LeftOpen(StopLabel(l.Stop)) : null;

    /// <summary>The prompt's choices: done and skip.</summary>
    public IReadOnlyList<SNavChoice> Choices => [new(Texts.Done, true), new(Texts.Skip, false)];

    /// <summary>Completes or skips the stop that was left.</summary>
    public void Choose(SNavChoice choice)
    {
        if (choice.Done) controller.Complete(Left.Stop);
        else controller.Skip(Left.Stop, null);
    }

    void OnChanged(object? sender, EventArgs e)
    {
        var awaiting = Awaiting;
        onceAwaiting.UnionWith(awaiting.Select(s => s.Id));
        if (Approach is { } a && a.Stop.Id != approached)
        {
            approached = a.Stop.Id;
            Speaker?.Say(ApproachTitle!);
        }

        var place = awaiting is [var first, ..] ? first.Id : null;
        if (place != arrived)
        {
            arrived = place;
            if (place != null) Speaker?.Say(ArrivalTitle!);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Leaves the controller.</summary>
    public void Dispose() => controller.Changed -= OnChanged;
}
