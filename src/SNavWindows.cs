using System;
using System.Speech.Synthesis;
using Windows.UI.ViewManagement;

namespace Dratarel.SNav.Wpf;

/// <summary>The voice output: Windows' speech synthesizer.</summary>
public sealed class SNavWindowsSpeech : INavSpeech, IDisposable
{
    readonly SpeechSynthesizer synthesizer = new();

    /// <summary>Cancels what is still being said, then speaks the text without waiting.</summary>
    public void Speak(string text)
    {
        synthesizer.SpeakAsyncCancelAll();
        synthesizer.SpeakAsync(text);
    }

    /// <summary>Ends the synthesizer.</summary>
    public void Dispose() => synthesizer.Dispose();
}

/// <summary>Windows' animation setting: motion is reduced while animations are off.</summary>
public sealed class SNavWindowsMotionSource : INavMotionSource, IDisposable
{
    readonly UISettings settings = new();

    SNavWindowsMotionSource()
    {
        Reduced = !settings.AnimationsEnabled;
        settings.AnimationsEnabledChanged += OnChanged;
    }

    /// <summary>Follows the current user's setting.</summary>
    public static SNavWindowsMotionSource CreateDefault() => new();

    /// <summary>true while Windows' animations are off.</summary>
    public bool Reduced { get; private set; }

    void OnChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs e) => Reduced = !sender.AnimationsEnabled;

    /// <summary>Stops following the setting.</summary>
    public void Dispose() => settings.AnimationsEnabledChanged -= OnChanged;
}
