namespace Dratarel.SNav;

/// <summary>The voice: says each maneuver once as a ride comes near it, unless muted.</summary>
public sealed class SNavSpeaker : IDisposable
{
    /// <summary>A maneuver is announced once the ride is this close to it.</summary>
    public const double AnnounceMeters = 300;

    readonly NavController controller;
    readonly INavSpeech speech;
    NavManeuver? announced;

    /// <summary>Follows the controller and speaks through the output.</summary>
    public SNavSpeaker(NavController controller, INavSpeech speech)
    {
        this.controller = controller;
        this.speech = speech;
        controller.Changed += OnChanged;
    }

    /// <summary>While true, nothing is said.</summary>
    public bool Muted { get; set; }

    /// <summary>Speaks the text unless muted.</summary>
    public void Say(string text)
    {
        if (!Muted) speech.Speak(text);
    }

    void OnChanged(object? sender, EventArgs e)
    {
        if (controller is not { Route: not null, Fix: not null, Finished: false, Next: { } next }) return;
        if (ReferenceEquals(next, announced) || controller.ToNext > AnnounceMeters) return;
        announced = next;
        Say(next.Text);
    }

    /// <summary>Leaves the controller.</summary>
    public void Dispose() => controller.Changed -= OnChanged;
}
