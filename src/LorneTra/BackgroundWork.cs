using System.Threading;

namespace LorneTra;

/// <summary>Small cooperative co-pilot. It deliberately cannot start, stop, or affect the foreground stream.</summary>
public static class BackgroundWork
{
    private static long priorityUntil;

    /// <summary>
    /// Each call extends the hold to 1.5 s from now, replacing any earlier deadline rather than
    /// adding to it.
    /// </summary>
    public static void PrioritizePlayback() =>
        Interlocked.Exchange(ref priorityUntil, Environment.TickCount64 + 1_500);

    public static async Task YieldToPlayback(CancellationToken token)
    {
        // Checks every 100 ms until the deadline passes. Cancellation surfaces as
        // TaskCanceledException.
        while (Environment.TickCount64 < Interlocked.Read(ref priorityUntil))
            await Task.Delay(100, token).ConfigureAwait(false);
    }
}
