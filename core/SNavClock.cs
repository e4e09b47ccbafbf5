using System.Diagnostics;

namespace Dratarel.SNav;

/// <summary>
/// Moves the ride on between fixes every 250 ms, unless the user asked for reduced motion. The
/// loop starts in the constructor, so it resumes on the caller's context.
/// </summary>
public sealed class SNavClock : IDisposable
{
    readonly PeriodicTimer timer = new(TimeSpan.FromMilliseconds(250));

    /// <summary>Starts advancing the controller.</summary>
    public SNavClock(NavController controller, INavMotionSource motion) => _ = RunAsync(controller, motion);

    async Task RunAsync(NavController controller, INavMotionSource motion)
    {
        var last = Stopwatch.GetTimestamp();
        while (await timer.WaitForNextTickAsync())
        {
            var now = Stopwatch.GetTimestamp();
            if (!motion.Reduced) controller.Advance(Stopwatch.GetElapsedTime(last, now));
            last = now;
        }
    }

    /// <summary>Ends the loop.</summary>
    public void Dispose() => timer.Dispose();
}
