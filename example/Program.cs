/*
 * Builds a two-stop route by hand, starts a NavController on it and shows an SNavView for it in a
 * WPF window. The view gets the controller and a Replay position source, which feeds it fixes
 * taken from the route's own points. Closing the window disposes the view, and the view's exit
 * action closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Dratarel.SMap;
using Dratarel.SNav;
using Dratarel.SNav.Wpf;

namespace Dratarel.SNav.Example;

/// <summary>A window hosting SNavView on a short route with two stops, driven by a replay of fixes.</summary>
static class Program
{
    /// <summary>
    /// WPF needs the UI thread to run in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // The last argument lists the stop's order ids, which the approach card counts.
        NavStop bakery = new("s1", "Bakery", 51.5010, -0.1200, ["o1", "o2"]);
        NavStop florist = new("s2", "Florist", 51.5040, -0.1160, ["o3"]);
        // Four points and four maneuvers; each maneuver's first argument is the index of the point
        // it sits at, and the final 240 is the route's duration in seconds.
        NavRoute route = new(
            "Via High Street",
            [new(51.4990, -0.1200), new(51.5010, -0.1200), new(51.5010, -0.1160), new(51.5040, -0.1160)],
            [
                new(0, "Head north", SpeedLimitKmh: 30),
                new(1, "Turn right onto High Street", Toward: "Market",
                    Lanes: [new(NavLaneArrow.Left, false), new(NavLaneArrow.Right, true)], SpeedLimitKmh: 50),
                new(2, "Turn left", SpeedLimitKmh: 30),
                new(3, "Arrive at the florist"),
            ],
            [bakery, florist],
            240);
        var controller = new NavController();
        var view = new SNavView(controller, new Replay(route.Points), new SMapOptions());
        controller.Start(route);
        var window = new Window { Title = "SNav example", Width = 420, Height = 720, Content = view };
        // These two handlers let the window and the view end each other from either side.
        window.Closed += (_, _) => view.Dispose();
        view.OnExit = window.Close;
        new Application().Run(window);
    }

    /// <summary>The host's part: a position source that replays fixes along the line, one a second.</summary>
    sealed class Replay(IReadOnlyList<NavPoint> line) : INavPositionSource
    {
        /// <summary>
        /// There is one tick a second, so each segment takes 20 s and the three segments here take
        /// 60 s.
        /// </summary>
        const int Steps = 20;               // fixes per segment
        readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
        int step;

        public event EventHandler<NavFix>? Fix;

        public void Start()
        {
            timer.Tick += OnTick;
            timer.Start();
        }

        /// <summary>
        /// Stop leaves step as it is, so a later Start resumes where the replay stopped.
        /// </summary>
        public void Stop()
        {
            timer.Tick -= OnTick;
            timer.Stop();
        }

        void OnTick(object? sender, EventArgs e)
        {
            // The segment index is clamped to the last segment, Count - 2. With four points, step
            // 70 gives 3, which is clamped to 2.
            var segment = Math.Min(step / Steps, line.Count - 2);
            // The fraction is clamped to 1 so fixes stay on the final point once the line is done.
            // At step 70: (70 - 40) / 20 = 1.5, which becomes 1.
            var t = Math.Min(1, (double)(step - segment * Steps) / Steps);
            NavPoint a = line[segment], b = line[segment + 1];
            // The compass heading uses atan2 of the east offset, scaled by cos(lat), against the
            // north offset, shifted into 0–360. The eastward segment gives 90.
            var heading = (Math.Atan2((b.Lon - a.Lon) * Math.Cos(a.Lat * Math.PI / 180), b.Lat - a.Lat) * 180 / Math.PI + 360) % 360;
            // Each fix is at speed 10 with the current time.
            Fix?.Invoke(this, new(a.Lat + t * (b.Lat - a.Lat), a.Lon + t * (b.Lon - a.Lon), 10, heading, DateTimeOffset.Now));
            step++;
        }
    }
}
