/*
 * Tests SNavGuidance, which reads the NavController into a banner, an arrival card, offers,
 * alternatives, a speed-limit badge and a free-drive card, using the default texts. Each test gets
 * a fresh controller, and the guidance follows it.
 */
using static Dratarel.SNav.Tests.Fixtures;

namespace Dratarel.SNav.Tests;

public class GuidanceTests
{
    readonly NavController c = new();
    readonly SNavGuidance g;

    public GuidanceTests() => g = new(c);

    [Fact]
    public void ARideFillsTheBannerAndTheCard()
    {
        c.Start(Route());
        // Before any fix, neither the banner nor the ETA has anything to show.
        Assert.False(g.ShowBanner);
        Assert.Null(g.EtaText);
        c.Update(Fix(0.005));
        Assert.True(g.ShowBanner && g.ShowCard);
        Assert.Equal("Take exit 12", g.Banner);
        // The next maneuver is at 0.01, and 0.005 × 111195 ≈ 556 m.
        Assert.Equal("556 m", g.BannerDistance);
        Assert.Equal("12", g.ExitNumber);
        Assert.Equal("Harbour", g.Toward);
        Assert.Equal([new(NavLaneArrow.Straight, false), new(NavLaneArrow.Right, true)], g.Lanes);
        // Arrow angles rise by 45° in enum order and wrap to negatives after 180.
        Assert.Equal([0, 45, 90, 135, 180, -135, -90, -45], Enum.GetValues<NavLaneArrow>().Select(a => new NavLane(a, false).ArrowAngle));
        Assert.Null(g.OfflineText);
        // At the midpoint, 1.5 of 2 segments of a 240 s route leave 180 s, so 12:00 + 3 min =
        // 12:03. The distance left is 1.5 × 1112 ≈ 1668 m, shown as 1.7 km.
        Assert.Equal("12:03", g.EtaText);
        Assert.Equal("1.7 km · 3 min", g.LeftText);
        Assert.Equal("Bakery", g.StopText);
        Assert.Equal("3 stops left", g.StopsLeftText);

        c.Complete(Bakery);
        // The next open stop is Kiosk, which has no name, so its id is shown.
        Assert.Equal("s2", g.StopText);
        Assert.Equal("2 stops left", g.StopsLeftText);
        c.Update(Fix(0.015));
        Assert.Equal("Arrive", g.Banner);
        Assert.Null(g.ExitNumber);
    }

    [Fact]
    public void OffTheRouteTheBannerPointsBack()
    {
        c.Start(Route());
        c.Update(Fix(0.005, 0.001, heading: 0));
        Assert.Equal("Return to the route", g.Banner);
        // The way back is due west, 270. With heading 0 the arrow reads 270; with heading 300 it
        // reads 270 − 300 = −30, shown as 330.
        Assert.Equal(270, g.ReturnArrowDeg!.Value, 0.1);
        Assert.Null(g.BannerDistance);
        Assert.Null(g.ExitNumber);
        Assert.Null(g.Toward);
        Assert.Null(g.Lanes);
        c.Update(Fix(0.005, 0.001, heading: 300));
        Assert.Equal(330, g.ReturnArrowDeg!.Value, 0.1);
    }

    [Fact]
    public void AnOfflineRouteIsTagged()
    {
        c.Start(Route(offline: true));
        c.Update(Fix(0.005));
        Assert.Equal("Offline", g.OfflineText);
    }

    [Fact]
    public void ANewOfferChimesOnceAndIsTakenOrKept()
    {
        var chimes = 0;
        g.Chime += (_, _) => chimes++;
        c.Start(Route());
        c.Update(Fix(0.005));
        var detour = Route("Detour", 60);
        c.Offer(detour);
        c.Update(Fix(0.006));
        Assert.Equal(1, chimes);
        Assert.Same(detour, g.Offer);
        Assert.Equal("Detour: 2 min sooner", g.OfferText);
        g.Keep();
        Assert.Null(g.Offer);
        Assert.Null(g.OfferText);

        // Offering again the detour that was just kept raises no chime; a different route does.
        c.Offer(detour);
        Assert.Equal(1, chimes);
        c.Offer(Route("Bypass", 60));
        Assert.Equal(2, chimes);
        g.Take();
        Assert.Equal("Bypass", c.Route!.Name);
    }

    [Fact]
    public void AlternativesAreLabelledAgainstTheRouteAndChosen()
    {
        c.Start(Route(), [Route("Fast", 120), Route("Slow", 420)]);
        // Each label is the difference from the current route's 240 s: (120 − 240) / 60 = −2 and
        // (420 − 240) / 60 = +3.
        Assert.Equal(["Fast (-2 min)", "Slow (+3 min)"], g.Alternatives.Select(g.AlternativeLabel));
        g.Choose(g.Alternatives[0]);
        Assert.Equal("Fast", c.Route!.Name);
        Assert.Empty(g.Alternatives);
    }

    [Fact]
    public void TheSpeedLimitFollowsTheLegAndTheUnits()
    {
        c.Start(Route());
        c.Update(Fix(0.005, speed: 13.8));
        // 13.8 m/s is 49.7 km/h, under the 50 limit. 14 m/s is 50.4 km/h, which is over. The
        // badge's flags are the mile units and being over the limit.
        Assert.Equal(new SNavSpeedLimitBadge("50", false, false), g.SpeedLimit);
        c.Update(Fix(0.005, speed: 14));
        Assert.Equal(new SNavSpeedLimitBadge("50", false, true), g.SpeedLimit);
        g.Texts.Miles = true;
        // 50 km/h is about 31 mph. On the second leg, 100 km/h is 62 mph, and 14 m/s ≈ 31 mph is
        // not over it.
        Assert.Equal(new SNavSpeedLimitBadge("31", true, true), g.SpeedLimit);
        c.Update(Fix(0.015, speed: 14));
        Assert.Equal(new SNavSpeedLimitBadge("62", true, false), g.SpeedLimit);
        c.Update(Fix(0.01999));
        c.Complete(Bakery);
        c.Complete(Kiosk);
        c.Complete(Florist);
        // At the end, with all three stops completed, there is no badge.
        Assert.Null(g.SpeedLimit);
    }

    [Fact]
    public void WithoutARouteTheCardShowsFreeDrive()
    {
        c.Update(Fix(0.005, speed: 25));
        Assert.True(g.FreeDrive);
        // 25 m/s × 3.6 = 90 km/h, and 25 × 3600 / 1609.344 ≈ 56 mph.
        Assert.Equal("Free drive · 90 km/h", g.FreeDriveText);
        Assert.False(g.ShowCard);
        Assert.Null(g.EtaText);
        Assert.Equal("", g.StopsLeftText);
        g.Texts.Miles = true;
        Assert.Equal("Free drive · 56 mph", g.FreeDriveText);
        c.Start(Route());
        Assert.False(g.FreeDrive);
    }
}
