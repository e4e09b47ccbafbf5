/*
 * Tests NavController on the fixture route: locating fixes, resolving stops, switching routes and
 * advancing at the fix's speed. It also tests three classes that follow the controller, SNavClock,
 * SNavMapBinding and SNavOfflineCorridor, against recording fakes. Each test builds its own
 * controller.
 */
using static Dratarel.SNav.Tests.Fixtures;

namespace Dratarel.SNav.Tests;

public class NavControllerTests
{
    [Fact]
    public void ARunLocatesFixesResolvesStopsAndEnds()
    {
        var c = new NavController();
        c.Start(Route());
        c.Update(Fix(0.005));
        Assert.Equal("Head north", c.Leg?.Text);
        Assert.Equal("Take exit 12", c.Next?.Text);
        // 0.005 is halfway along the first segment, which leaves 1.5 segments; the 240 s over two
        // segments gives 180 s.
        Assert.Equal(Segment / 2, c.ToNext, 1);
        Assert.Equal(Segment * 1.5, c.Remaining, 1);
        Assert.Equal(180, c.RemainingSeconds, 0.1);
        Assert.Null(c.ReturnBearing);

        c.Update(Fix(0.015, seconds: 60));
        Assert.Equal("Take exit 12", c.Leg?.Text);
        Assert.Equal("Arrive", c.Next?.Text);
        // The controller's clock follows the timestamp of the fix.
        Assert.Equal(T0.AddSeconds(60), c.Now);

        // 0.001° east of the line is about 111 m off it: the way back is due west
        c.Update(Fix(0.015, 0.001));
        Assert.Equal(270, c.ReturnBearing!.Value, 0.1);

        c.Complete(Bakery);
        c.Skip(Kiosk, "closed");
        // Completing the Bakery a second time leaves Done with one entry.
        c.Complete(Bakery);
        Assert.Equal([Florist], c.OpenStops);
        Assert.False(c.Finished);
        c.Skip(Florist, null);
        // The run finishes once no stop remains open.
        Assert.True(c.Finished);
        Assert.Equal([Bakery], c.Done);
        Assert.Equal([(Kiosk, (string?)"closed"), (Florist, null)], c.Skipped);

        // End clears the route and the stop lists but keeps the last fix.
        c.End();
        Assert.Null(c.Route);
        Assert.Empty(c.Done);
        Assert.NotNull(c.Fix);
        Assert.Null(c.Next);
    }

    [Fact]
    public void ARouteWithoutStopsFinishesAtItsEnd()
    {
        var c = new NavController();
        c.Start(Route(stops: []));
        // At 0.019 the fix is about 111 m short of the end and the run is not finished; about 1 m
        // short at 0.01999, it is.
        c.Update(Fix(0.019));
        Assert.False(c.Finished);
        c.Update(Fix(0.01999));
        Assert.True(c.Finished);
    }

    [Fact]
    public void OffersAndAlternativesSwitchRoutesAndKeepTheStops()
    {
        var c = new NavController();
        var changes = 0;
        c.Changed += (_, _) => changes++;
        var slow = Route("Slow", 300);
        c.Start(Route(), [Route("Fast", 200), slow]);
        Assert.Equal([0, 1], c.Alternatives.Select(a => a.Index));
        c.Complete(Bakery);
        c.Skip(Kiosk, "closed");

        var detour = Route("Detour", 200);
        c.Offer(detour);
        c.Keep();
        Assert.Null(c.Offered);
        Assert.Equal("Main", c.Route!.Name);
        c.Offer(detour);
        c.Take();
        Assert.Same(detour, c.Route);
        Assert.Null(c.Offered);

        changes = 0;
        // With nothing offered, Take and Keep raise no Changed event.
        c.Take();
        c.Keep();
        Assert.Equal(0, changes);

        // Choosing an alternative keeps the done and skipped stops and clears the alternatives.
        c.Choose(c.Alternatives[1]);
        Assert.Same(slow, c.Route);
        Assert.Empty(c.Alternatives);
        Assert.Equal([Bakery], c.Done);
        Assert.Single(c.Skipped);
        Assert.Equal([Florist], c.OpenStops);
    }

    [Fact]
    public void AdvanceMovesOnAtTheFixSpeedOnlyOnTheRoute()
    {
        var c = new NavController();
        c.Start(Route());
        c.Update(Fix(0.005, speed: 20));
        c.Advance(TimeSpan.FromSeconds(10));
        // 20 m/s × 10 s = 200 m, taken off both ToNext and Remaining. Ten minutes would be 12,000
        // m, so both clamp at 0.
        Assert.Equal(Segment / 2 - 200, c.ToNext, 1);
        Assert.Equal(Segment * 1.5 - 200, c.Remaining, 1);
        Assert.Equal(T0.AddSeconds(10), c.Now);
        c.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal(0, c.ToNext);
        Assert.Equal(0, c.Remaining);

        // Off the route, 0.001° east, Advance leaves Remaining unchanged.
        c.Update(Fix(0.005, 0.001, speed: 20));
        var remaining = c.Remaining;
        c.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal(remaining, c.Remaining);
    }

    [Fact]
    public async Task TheClockAdvancesUnlessMotionIsReduced()
    {
        var c = new NavController();
        c.Start(Route());
        c.Update(Fix(0.005, speed: 20));
        var before = c.ToNext;
        var motion = new FakeMotion { Reduced = true };
        using var clock = new SNavClock(c, motion);
        await Task.Delay(600);
        Assert.Equal(before, c.ToNext);
        motion.Reduced = false;
        // The loop polls for up to 100 × 50 ms = 5 s for the clock to move the ride on.
        for (var i = 0; i < 100 && c.ToNext == before; i++) await Task.Delay(50);
        Assert.True(c.ToNext < before);
    }

    [Fact]
    public async Task TheMapShowsEachRouteAndFollowsEachFix()
    {
        var c = new NavController();
        var map = new FakeMap();
        c.Start(Route());
        using var binding = new SNavMapBinding(map, c);
        c.Update(Fix(0.001));
        // No map calls are made before AttachAsync.
        Assert.Empty(map.Calls);

        await binding.AttachAsync();
        c.Update(Fix(0.002));
        c.Offer(Route("Short", 100) with { Points = [new(0.002, 0), new(0.02, 0)] });
        c.Take();
        c.End();
        // Attaching draws the current three-point line. Only the later fix is followed. Taking the
        // route draws two points, and End draws an empty line.
        Assert.Equal(["line 3", "follow 0.002", "line 2", "line 0"], map.Calls);
    }

    [Fact]
    public void TheCorridorKeepsAWidenedBoxPerSegmentAndReplacesThem()
    {
        var c = new NavController();
        var maps = new FakeOfflineMaps();
        c.Start(Route());
        var corridor = new SNavOfflineCorridor(c, maps);
        corridor.Attach();
        // There is one box per segment. Each is widened by 1000 m, which is 1000 / 111195 of a
        // degree, and on the equator its west and east edges mirror.
        Assert.Equal(["corridor/0", "corridor/1"], maps.Boxes.Keys.Order());
        var (south, west, north, east) = maps.Boxes["corridor/1"];
        Assert.Equal(0.01 - 1000 / 111195.0, south, 6);
        Assert.Equal(0.02 + 1000 / 111195.0, north, 6);
        Assert.Equal(-1000 / 111195.0, west, 5);
        Assert.Equal(-west, east, 9);

        // The new route is a single eastward segment, so its one box replaces both.
        c.Choose(new(0, Route() with { Points = [new(0, 0), new(0, 0.01)] }));
        Assert.Equal(["corridor/0"], maps.Boxes.Keys);
        Assert.Equal(0.01 + 1000 / 111195.0, maps.Boxes["corridor/0"].East, 5);

        corridor.Dispose();
        Assert.Empty(maps.Boxes);
        c.Start(Route());
        // After Dispose the boxes are dropped, and a later Start keeps none.
        Assert.Empty(maps.Boxes);
    }
}
