using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Real system clock with cancellable sleep on a CancellationToken
    /// that wakes in chunks within Task.Delay's int-millisecond limit.
    /// </summary>
    public sealed class MCPSystemClock : IMCPClock
    {
        /// <summary>
        /// Task.Delay rejects a TimeSpan over int.MaxValue milliseconds (about 24.8 days), so
        /// longer sleeps are split into chunks of this size.
        /// </summary>
        private static readonly TimeSpan MaxDelayChunk = TimeSpan.FromMilliseconds(int.MaxValue);

        /// <summary>Shared instance for callers that don't inject their own clock.</summary>
        public static MCPSystemClock Shared { get; } = new MCPSystemClock();

        /// <summary><c>DateTime.UtcNow</c>.</summary>
        public DateTime Now() => DateTime.UtcNow;

        /// <summary>Sleep for a duration, waking in chunks within int-millisecond limit.</summary>
        public async Task Sleep(TimeSpan duration, CancellationToken cancellationToken = default)
        {
            // Zero or negative durations still go through Task.Delay so a cancelled token throws
            // here as it would for a real sleep.
            if (duration <= TimeSpan.Zero)
            {
                await Task.Delay(0, cancellationToken).ConfigureAwait(false);
                return;
            }

            TimeSpan remaining = duration;
            while (remaining > TimeSpan.Zero)
            {
                TimeSpan chunk = remaining > MaxDelayChunk ? MaxDelayChunk : remaining;
                // Cancellation throws out of the current chunk; the remaining chunks never run.
                await Task.Delay(chunk, cancellationToken).ConfigureAwait(false);
                remaining -= chunk;
            }
        }
    }

    /// <summary>
    /// Calendar-arithmetic overflow guards: .NET's DateTime.AddSeconds/TimeSpan
    /// conversions throw on out-of-range inputs. Clamp instead.
    /// </summary>
    internal static class MCPClockTime
    {
        /// <summary>
        /// Saturates at DateTime.MinValue or MaxValue instead of throwing
        /// ArgumentOutOfRangeException, and keeps the input Kind. NaN and zero return the input
        /// unchanged.
        /// </summary>
        internal static DateTime AddSeconds(DateTime date, double seconds)
        {
            if (double.IsNaN(seconds) || seconds == 0) return date;
            // Done in double so huge or infinite second counts compare against headroom without
            // long overflow; for example 1.5 seconds gives 15,000,000 ticks.
            double deltaTicks = seconds * 10_000_000; // 1 second = 10,000,000 ticks
            double headroom = DateTime.MaxValue.Ticks - date.Ticks;
            double floorBound = -date.Ticks;
            if (deltaTicks >= headroom) return new DateTime(DateTime.MaxValue.Ticks, date.Kind);
            // floorBound is minus the date's ticks, so any step that would go below tick 0 lands
            // on tick 0.
            if (deltaTicks <= floorBound) return new DateTime(0, date.Kind);
            return date.AddTicks((long)deltaTicks);
        }

        /// <summary>
        /// Non-positive and NaN durations give zero; values beyond the long tick range give
        /// TimeSpan.MaxValue.
        /// </summary>
        internal static TimeSpan Duration(double seconds)
        {
            if (double.IsNaN(seconds) || seconds <= 0) return TimeSpan.Zero;
            double ticks = seconds * 10_000_000;
            if (ticks >= long.MaxValue) return TimeSpan.MaxValue;
            return TimeSpan.FromTicks((long)ticks);
        }
    }
}
