/*
 * Tests the run controls and speaker against one NavController, driving it with Start, Update,
 * Complete and Skip and reading phrases back from FakeSpeech. They cover spoken maneuvers and
 * muting, the voice toggle, the order of steps on exit, and the run-ended card.
 */
using static Dratarel.SNav.Tests.Fixtures;

namespace Dratarel.SNav.Tests;

public class RunControlsTests
{
    /// <summary>
    /// xUnit builds a new instance for each Fact, so each test gets its own controller and speech
    /// recorder.
    /// </summary>
    readonly NavController c = new();
    readonly FakeSpeech speech = new();

    [Fact]
    public void TheSpeakerSaysEachManeuverOnceWithin300Metres()
    {
        var speaker = new SNavSpeaker(c, speech);
        c.Start(Route());
        c.Update(Fix(0.005));
        Assert.Empty(speech.Said);
        c.Update(Fix(0.008));
        // The repeated fix does not say the maneuver a second time.
        c.Update(Fix(0.009));
        Assert.Equal(["Take exit 12"], speech.Said);

        // Once muted, neither new maneuvers nor direct Say calls reach the speech output.
        speaker.Muted = true;
        c.Update(Fix(0.018));
        speaker.Say("muted");
        Assert.Equal(["Take exit 12"], speech.Said);
    }

    [Fact]
    public void TheVoiceTogglesAndIsBuiltOnDemand()
    {
        var made = 0;
        // The factory counts its calls, showing the speaker is built on the first toggle and then
        // reused.
        var controls = new SNavRunControls(c, null, () => { made++; return new SNavSpeaker(c, speech); });
        var states = new List<bool>();
        controls.VoiceChanged += (_, on) => states.Add(on);
        Assert.False(controls.Voice);
        Assert.Equal("Voice off", controls.VoiceButtonLabel);
        Assert.True(controls.VoiceButton);

        controls.ToggleVoice();
        Assert.Equal(1, made);
        Assert.True(controls.Voice);
        Assert.Equal("Voice on", controls.VoiceButtonLabel);
        controls.ToggleVoice();
        Assert.True(controls.Speaker!.Muted);
        controls.Voice = true;
        // Setting Voice to its current value raises no event, so these two assignments add one
        // entry.
        controls.Voice = true;
        Assert.Equal(1, made);
        Assert.Equal([true, false, true], states);
    }

    [Fact]
    public void ExitEndsTheRunThenRunsOnExit()
    {
        var controls = new SNavRunControls(c, null, () => null);
        c.Start(Route());
        Assert.True(controls.ShowExit);
        var endedFirst = false;
        // Records whether the route was already cleared when OnExit ran.
        controls.OnExit = () => endedFirst = c.Route == null;
        controls.Exit();
        Assert.True(endedFirst);
        Assert.False(controls.ShowExit);
    }

    [Fact]
    public void TheRunEndedCardShowsOnceTheLastStopIsResolved()
    {
        var controls = new SNavRunControls(c, new SNavSpeaker(c, speech), () => null);
        var ended = 0;
        controls.RunEnded += (_, _) => ended++;
        Assert.Empty(controls.Run.Done);
        c.Start(Route());
        c.Complete(Bakery);
        c.Skip(Kiosk, "closed");
        // Florist is still unresolved, and the skipped Kiosk counts toward the run ending.
        Assert.False(controls.ShowRunEnded);
        c.Complete(Florist);
        c.Update(Fix(0.02));
        Assert.Equal(1, ended);
        Assert.True(controls.ShowRunEnded);
        Assert.Equal([Bakery, Florist], controls.Run.Done);
        Assert.Equal([(Kiosk, (string?)"closed")], controls.Run.Skipped);
        Assert.Equal("Run ended: 2 done, 1 skipped", controls.RunEndedText);
        // While the card shows, Exit stays hidden until HasRunEndedContent is set.
        Assert.False(controls.ShowExit);
        controls.HasRunEndedContent = true;
        Assert.True(controls.ShowExit && controls.ShowControlsAlone);

        controls.Exit();
        Assert.False(controls.ShowRunEnded);
        Assert.False(controls.ShowExit);
    }
}
