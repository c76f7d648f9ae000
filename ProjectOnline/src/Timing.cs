/*
 * Waits out delays of any length in timer-sized steps re-checked against a stopwatch, and can
 * cancel a source once such a wait ends.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ProjectOnline {

  internal static class Timing {
    /// <summary>
    /// Task.Delay rejects longer spans, so a 30-day delay runs as one 24.8-day step and then the
    /// remainder.
    /// </summary>
    private static readonly TimeSpan MaxTimerDelay = TimeSpan.FromMilliseconds(int.MaxValue);
    private static readonly TimeSpan MinTimerDelay = TimeSpan.FromMilliseconds(1);

    public static async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) {
      var started = Stopwatch.GetTimestamp();
      var remaining = delay;
      do {
        cancellationToken.ThrowIfCancellationRequested();
        // Sub-millisecond remainders are raised to 1 ms so they do not truncate to a zero wait and
        // spin the loop.
        await Task.Delay(remaining > MaxTimerDelay ? MaxTimerDelay : remaining > TimeSpan.Zero && remaining < MinTimerDelay ? MinTimerDelay : remaining, cancellationToken).ConfigureAwait(false);
        remaining = delay - Stopwatch.GetElapsedTime(started);
      } while (remaining > TimeSpan.Zero);
    }

    public static async Task CancelAfterAsync(CancellationTokenSource cancellation, TimeSpan delay) {
      try {
        await DelayAsync(delay, cancellation.Token).ConfigureAwait(false);
        await cancellation.CancelAsync().ConfigureAwait(false);
      } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }
  }
}
