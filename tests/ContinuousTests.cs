/*
 * Tests SNavContinuous, which drives the approach card, the arrival sheet and the prompt for a
 * stop left open, all from a NavController. A speaker records what is said through FakeSpeech. Two
 * tests check the fold and drag arithmetic of SNavSheetLayout. Each test starts the controller on
 * the fixture route.
 */
using static Dratarel.SNav.Tests.Fixtures;

namespace Dratarel.SNav.Tests;

public class ContinuousTests
{
    readonly NavController c = new();
    readonly FakeSpeech speech = new();
    readonly SNavContinuous run;

    public ContinuousTests()
    {
        // A null label function makes stop labels fall back to the stop's name, and then to its
        // id.
        run = new(c, null, new SNavSpeaker(c, speech));
        c.Start(Route());
    }

    [Fact]
    public void NearingTheNextStopShowsTheApproachCard()
    {
        // 0.007° short of the Bakery is about 778 m, and no card shows. At 0.006 it is 0.004 ×
        // 111195 ≈ 445 m, which matches the detail text.
        c.Update(Fix(0.003));
        Assert.Null(run.Approach);
        Assert.False(run.ShowApproach);
        c.Update(Fix(0.006));
        Assert.True(run.ShowApproach);
        Assert.Same(Bakery, run.Approach!.Stop);
        Assert.Equal("Approaching Bakery", run.ApproachTitle);
        Assert.Equal("445 m · 2 orders", run.ApproachDetail);
        c.Update(Fix(0.007));
        Assert.Equal(["Approaching Bakery"], speech.Said);

        var changes = 0;
        run.Changed += (_, _) => changes++;
        run.ToggleApproach();
        Assert.True(run.ApproachCollapsed);
        run.ToggleApproach();
        Assert.False(run.ApproachCollapsed);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void AtASharedPlaceBothStopsAwaitAndCompleteTogether()
    {
        // Bakery and Kiosk share the point at 0.01, so arriving there awaits both at once.
        c.Update(Fix(0.01));
        Assert.Equal([Bakery, Kiosk], run.Awaiting);
        Assert.True(run.ShowArrival);
        Assert.False(run.ShowApproach);
        Assert.Equal("Arrived at Bakery", run.ArrivalTitle);
        Assert.Equal("Arrived at Bakery", speech.Said[^1]);
        run.CompletePlace();
        Assert.Equal([Bakery, Kiosk], c.Done);
        Assert.False(run.ShowArrival);
        Assert.False(run.ShowPrompt);
    }

    [Fact]
    public void SkippingAPlaceSkipsBothStopsWithTheReason()
    {
        c.Update(Fix(0.01));
        run.SkipPlace("closed");
        Assert.Equal([(Bakery, (string?)"closed"), (Kiosk, "closed")], c.Skipped);
    }

    [Fact]
    public void LeavingAnOpenStopPromptsForIt()
    {
        c.Update(Fix(0.01));
        Assert.False(run.ShowPrompt);
        // Moving about 56 m past the place with both stops still open raises the prompt.
        c.Update(Fix(0.0105));
        Assert.True(run.ShowPrompt);
        Assert.Same(Bakery, run.Left.Stop);
        Assert.Equal("You left Bakery. Was it done?", run.PromptText);
        Assert.Equal([new("Done", true), new("Skip", false)], run.Choices);

        // Choices[1] is Skip. It skips the Bakery with no reason, and the prompt moves on to the
        // Kiosk.
        run.Choose(run.Choices[1]);
        Assert.Equal([(Bakery, (string?)null)], c.Skipped);
        Assert.Same(Kiosk, run.Left.Stop);
        run.Choose(run.Choices[0]);
        Assert.Equal([Kiosk], c.Done);
        Assert.False(run.ShowPrompt);
        Assert.Null(run.PromptText);
    }

    [Fact]
    public void StopsAreLabelledByTheFunctionElseTheNameElseTheId()
    {
        Assert.Equal("Bakery", run.StopLabel(Bakery));
        // Kiosk has no name, so its id is used.
        Assert.Equal("s2", run.StopLabel(Kiosk));
        Assert.Equal("#s1", new SNavContinuous(c, s => "#" + s.Id).StopLabel(Bakery));
    }

    [Fact]
    public void TheSheetSizesAndFoldsInTwoSteps()
    {
        var sheet = new SNavSheetLayout();
        // At room 1000, 0.45 × 1000 = 450 is at least 160, so the mode is Sheet. Unfolded is
        // max(44, 450) = 450 and folded is min(44, 1000) = 44. At room 300, 135 < 160 gives Full,
        // which cannot fold.
        Assert.Equal(450, sheet.HeightFor(1000, 44));
        Assert.True(sheet.Foldable);
        Assert.True(sheet.ToggleFold());
        Assert.Equal(44, sheet.HeightFor(1000, 44));
        Assert.Equal(30, sheet.HeightFor(30, 44));
        sheet.Unfold();
        Assert.Equal(300, sheet.HeightFor(300, 44));
        Assert.Equal(SNavSheetMode.Full, sheet.Mode);
        Assert.False(sheet.ToggleFold());
        Assert.False(sheet.Folded);
    }

    [Fact]
    public void DraggingTakesAStepPastHalfTheWay()
    {
        var sheet = new SNavSheetLayout();
        // folded 44, unfolded 450: half the way is 203
        Assert.False(sheet.Drag(200, 1000, 44));
        // Half the way is (450 − 44) / 2 = 203. Unfolded, a drag of -300 is below half and does
        // nothing. Folded, -200 fails because 200 < 203, and -210 unfolds.
        Assert.False(sheet.Drag(-300, 1000, 44));
        Assert.True(sheet.Drag(210, 1000, 44));
        Assert.True(sheet.Folded);
        Assert.False(sheet.Drag(-200, 1000, 44));
        Assert.True(sheet.Drag(-210, 1000, 44));
        Assert.False(sheet.Folded);
        // At room 300 the sheet is Full and not foldable, so no drag down folds it.
        Assert.False(sheet.Drag(500, 300, 44));
    }
}
