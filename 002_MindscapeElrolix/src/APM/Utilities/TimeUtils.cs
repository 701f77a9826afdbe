/*
 * Converts between performance-counter ticks and microseconds, and works out how much of a call's
 * time its children leave uncovered. The tick rate comes from Kernel32's QueryPerformanceFrequency
 * and is cached in a static field. Overloads without a frequency argument use that cached value,
 * while the ones taking a frequency are extension methods on long. ExclusiveDuration reads start
 * and duration through delegates, so it works with any child type.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mindscape.Elrolix.APM.Utilities;

public static class TimeUtils
{
    public const long NumberOfMicrosecondsInSecond = 1000000;
    /// <summary>
    /// Zero means the frequency has not been fetched yet, so the first caller fetches it.
    /// </summary>
    private static long _frequency;

    [DllImport("Kernel32.dll")]
    private static extern bool QueryPerformanceFrequency(out long lpFrequency);

    private static void EnsureFrequency()
    {
        if (_frequency == 0)
        {
            QueryPerformanceFrequency(out _frequency);
        }
    }

    public static long GetFrequency()
    {
        EnsureFrequency();
        return _frequency;
    }

    /// <summary>
    /// A child's span as offsets from the parent's start. It sorts by Start only.
    /// </summary>
    private readonly struct ChildInterval(long start, long end) : IComparable<ChildInterval>
    {
        public long Start { get; } = start;
        public long End { get; } = end;

        public int CompareTo(ChildInterval other) => Start.CompareTo(other.Start);
    }

    /// <summary>
    /// Returns duration minus the union of the children's spans, each clipped to the parent's
    /// window. Parent start 100 and duration 50, with children (110,10), (115,20) and (140,30),
    /// clip to [10,20], [15,35] and [40,50]. Those cover 10 + 15 + 10 = 35, leaving 15. Null
    /// children and children with zero or negative duration are skipped.
    /// </summary>
    public static long ExclusiveDuration<TCall>(long timestamp, long duration, IReadOnlyList<TCall> children, Func<TCall, long> getTimestamp, Func<TCall, long> getDuration)
        where TCall : class
    {
        if (duration <= 0) return 0;
        if (children == null || children.Count == 0) return duration;

        ChildInterval[] rented = null;
        // Up to 32 intervals live on the stack; larger counts rent a pooled array. The rented
        // array may be longer than count, so only the filled slice is used.
        Span<ChildInterval> intervals = children.Count <= 32
            ? stackalloc ChildInterval[children.Count]
            : (rented = ArrayPool<ChildInterval>.Shared.Rent(children.Count));
        try
        {
            var count = 0;
            var sorted = true;

            for (var j = 0; j < children.Count; j++)
            {
                var child = children[j];
                if (child is null) continue;

                var childDuration = getDuration(child);
                if (childDuration <= 0) continue;

                var childTimestamp = getTimestamp(child);

                // clip child to parent window without fully clamping results
                long clippedStart;
                long clippedEnd;
                // A child starting inside the window is clipped at the parent's end. Child
                // (140,30) in window (100,50) becomes [40, 40 + min(30,10)] = [40,50].
                if (childTimestamp >= timestamp)
                {
                    var delta = (ulong)(childTimestamp - timestamp);
                    if (delta >= (ulong)duration) continue; // fully after parent
                    clippedStart = (long)delta;
                    clippedEnd = clippedStart + Math.Min(childDuration, duration - clippedStart);
                }
                else
                {
                    // A child starting before the parent keeps only its part inside the window.
                    // Child (90,20) in window (100,50) becomes [0, min(50,10)] = [0,10].
                    var delta = (ulong)(timestamp - childTimestamp);
                    if (delta >= (ulong)childDuration) continue; // fully before parent
                    clippedStart = 0;
                    clippedEnd = Math.Min(duration, childDuration - (long)delta);
                }

                // Sorting is skipped when children already arrive in start order.
                if (count > 0 && clippedStart < intervals[count - 1].Start)
                    sorted = false;

                intervals[count++] = new ChildInterval(clippedStart, clippedEnd);
            }

            var slice = intervals[..count];
            if (!sorted)
                slice.Sort();

            var childTime = 0L;
            var lastEnd = 0L;

            // The intervals are merged as they are walked. A span ending by lastEnd adds nothing,
            // and an overlapping one adds only the part past lastEnd, so overlapping time is
            // counted once.
            foreach (var interval in slice)
            {
                if (interval.End <= lastEnd) continue;

                childTime += interval.End - Math.Max(lastEnd, interval.Start);
                lastEnd = interval.End;
            }

            return duration - childTime;
        }
        finally
        {
            if (rented != null)
                ArrayPool<ChildInterval>.Shared.Return(rented);
        }
    }

    public static long DifferenceInMicroseconds(long timeOne, long timeTwo)
    {
        return DifferenceInMicroseconds(timeOne, timeTwo, GetFrequency());
    }

    /// <summary>
    /// Multiplying before dividing keeps sub-tick precision. 30,000 ticks at a frequency of
    /// 10,000,000 gives 30,000 × 1,000,000 / 10,000,000 = 3,000 µs.
    /// </summary>
    public static long DifferenceInMicroseconds(this long timeOne, long timeTwo, long frequency)
    {
        var time = timeOne - timeTwo;
        time *= NumberOfMicrosecondsInSecond; //convert to microsecond
        time /= frequency; //Frequency
        return time;
    }

    public static long ConvertToMicroseconds(long ticks)
    {
        return ConvertToMicroseconds(ticks, GetFrequency());
    }

    /// <summary>
    /// Uses double arithmetic, then truncates toward zero. A frequency of 0 falls back to the
    /// cached counter frequency. Zero ticks returns 0 without fetching anything.
    /// </summary>
    public static long ConvertToMicroseconds(this long ticks, long frequency)
    {
        if (ticks == 0) return 0;

        if (frequency == 0)
        {
            EnsureFrequency();
            frequency = _frequency;
        }

        return (long)(((double)ticks) / frequency * NumberOfMicrosecondsInSecond);
    }

    public static long ConvertToTicks(long microseconds)
    {
        return ConvertToTicks(microseconds, GetFrequency());
    }

    /// <summary>
    /// This is the inverse of the conversion above: 3,000 µs at 10,000,000 gives 30,000 ticks.
    /// </summary>
    public static long ConvertToTicks(this long microseconds, long frequency)
    {
        var time = microseconds * frequency;
        time /= NumberOfMicrosecondsInSecond;
        return time;
    }

    /// <summary>
    /// Convert a microsecond value back into stopwatch timestamp ticks.
    /// </summary>
    public static long MicrosecondsToTimestampDelta(long micros)
    {
        if (_frequency == 0)
        {
            QueryPerformanceFrequency(out _frequency);
        }

        // Gives the same result as ConvertToTicks with the cached frequency.
        return micros * _frequency / NumberOfMicrosecondsInSecond;
    }
}
