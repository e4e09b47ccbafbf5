namespace Dratarel.SNav;

/// <summary>A finished run: the stops done, and those skipped with their reasons.</summary>
public record SNavRunEnded(IReadOnlyList<NavStop> Done, IReadOnlyList<(NavStop Stop, string? Reason)> Skipped);

/// <summary>The voice and exit buttons, and the card shown when the run ends.</summary>
public sealed class SNavRunControls : IDisposable
{
    readonly NavController controller;
    readonly Func<SNavSpeaker?> makeSpeaker;
    readonly SNavTexts texts;

    /// <summary>
    /// Follows the controller with the speaker, if any; <paramref name="makeSpeaker"/> builds one
    /// when the voice is switched on without it.
    /// </summary>
    public SNavRunControls(NavController controller, SNavSpeaker? speaker, Func<SNavSpeaker?> makeSpeaker, SNavTexts? texts = null)
    {
        this.controller = controller;
        this.makeSpeaker = makeSpeaker;
        this.texts = texts ?? new();
        Speaker = speaker;
        controller.Changed += OnChanged;
    }

    /// <summary>Raised when the voice or the run-ended card changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Raised with the new state when the voice is switched on or off.</summary>
    public event EventHandler<bool>? VoiceChanged;

    /// <summary>Raised once when the run ends.</summary>
    public event EventHandler? RunEnded;

    /// <summary>The voice, or <c>null</c> while none has been built.</summary>
    public SNavSpeaker? Speaker { get; private set; }

    /// <summary>A speaker that is not muted.</summary>
    public bool Voice
    {
        get => Speaker is { Muted: false };
        set
        {
            if (value == Voice) return;
            if (value) Speaker ??= makeSpeaker();
            if (Speaker == null) return;
            Speaker.Muted = !value;
            VoiceChanged?.Invoke(this, value);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Switches the voice on or off.</summary>
    public void ToggleVoice() => Voice = !Voice;

    /// <summary>Whether the voice button is shown.</summary>
    public bool VoiceButton { get; set; } = true;

    /// <summary>The voice button's label: the voice's state.</summary>
    public string VoiceButtonLabel => Voice ? texts.VoiceOn : texts.VoiceOff;

    /// <summary>The exit button's label.</summary>
    public string ExitLabel => texts.Exit;

    /// <summary>Run by <see cref="Exit"/> once the run is ended.</summary>
    public Action? OnExit { get; set; }

    /// <summary>Ends the run on the controller, then runs <see cref="OnExit"/>.</summary>
    public void Exit()
    {
        controller.End();
        OnExit?.Invoke();
    }

    /// <summary>The last finished run; empty before the first.</summary>
    public SNavRunEnded Run { get; private set; } = new([], []);

    /// <summary>Whether the run-ended card shows: while the controller is finished.</summary>
    public bool ShowRunEnded { get; private set; }

    /// <summary>The run-ended card's text.</summary>
    public string RunEndedText => texts.RunEnded(Run.Done.Count, Run.Skipped.Count);

    /// <summary>Whether the host paints the run-ended card, which may then lack an exit of its own.</summary>
    public bool HasRunEndedContent { get; set; }

    /// <summary>A route not finished, or a shown run-ended card with host content.</summary>
    public bool ShowExit => controller is { Route: not null, Finished: false } || (ShowRunEnded && HasRunEndedContent);

    /// <summary>Whether the card shows for the controls alone.</summary>
    public bool ShowControlsAlone => ShowExit;

    void OnChanged(object? sender, EventArgs e)
    {
        var finished = controller.Finished;
        if (finished == ShowRunEnded) return;
        ShowRunEnded = finished;
        if (finished) Run = new([.. controller.Done], [.. controller.Skipped]);
        Changed?.Invoke(this, EventArgs.Empty);
        if (finished) RunEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Leaves the controller.</summary>
    public void Dispose() => controller.Changed -= OnChanged;
}
