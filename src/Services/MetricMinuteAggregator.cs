namespace MelteNo.Core.Services;

/// <summary>
/// The running min/max/avg/count of one (series, minute) pair. Sum plus
/// sum-of-squares is the whole of it: the average is their ratio, and a
/// variance can be derived later without keeping every sample.
/// </summary>
/// <param name="Count">Samples folded in.</param>
/// <param name="Sum">Sum of them.</param>
/// <param name="SumOfSquares">Sum of their squares, for a variance later.</param>
/// <param name="Min">Smallest.</param>
/// <param name="Max">Largest.</param>
public readonly record struct MetricAggregate(
    long Count,
    double Sum,
    double SumOfSquares,
    double Min,
    double Max)
{
    /// <summary>Arithmetic mean; zero when nothing was recorded.</summary>
    public double Mean => Count == 0 ? 0 : Sum / Count;

    /// <summary>An aggregate of exactly one sample.</summary>
    public static MetricAggregate Of(double value)
        => new(1, value, value * value, value, value);

    /// <summary>Folds one more sample in.</summary>
    public MetricAggregate Add(double value)
        => new(Count + 1, Sum + value, SumOfSquares + value * value, Math.Min(Min, value), Math.Max(Max, value));
}

/// <summary>
/// A completed one-minute bucket, ready to be written as one row.
/// </summary>
/// <param name="Series">Which series.</param>
/// <param name="MinuteStartUnixSeconds">The minute, as epoch seconds, floored.</param>
/// <param name="Aggregate">What the minute held.</param>
public readonly record struct MetricMinute(
    MetricSeries Series,
    long MinuteStartUnixSeconds,
    MetricAggregate Aggregate);

/// <summary>
/// Folds one-second samples into one-minute buckets.
///
/// Nothing here writes or times anything by itself. <see cref="Record"/> is
/// called by whoever samples; <see cref="DrainCompleted"/> is called by the
/// host that flushes the buckets.
///
/// A bucket is held until its minute has passed, and then returned whole. A
/// half-filled minute would be sent as though it were one.
/// </summary>
public sealed class MetricMinuteAggregator : IMetricSampleSink
{
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();

    // Open buckets, by series and minute. A dictionary, because the key already
    // identifies the bucket; there is no ordering to maintain, since a drain
    // takes whichever buckets are finished, not "the next few".
    private Dictionary<(MetricSeries, long), MetricAggregate> _open = new();

    /// <summary>
    /// Creates the aggregator.
    /// </summary>
    /// <param name="timeProvider">The clock to use; the system clock when null.</param>
    public MetricMinuteAggregator(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Folds one sample in. Safe to call from any thread.</summary>
    public void Record(MetricSeries series, double value)
    {
        // NaN or an infinity would poison Sum, SumOfSquares, Min and Max for the rest of the
        // minute.
        if (!double.IsFinite(value))
        {
            // A non-finite sample would make the whole minute unusable, so it is
            // refused here rather than folded in.
            return;
        }

        lock (_gate)
        {
            // The minute is fixed under the lock, so a drain that took the lock first has already
            // judged its boundary and this sample lands in a minute that drain kept open.
            var minute = MinuteStart(_timeProvider.GetUtcNow());
            var key = (series, minute);
            // The aggregate is a struct and is replaced, not mutated, so the folded result has to
            // be written back under the same key.
            _open[key] = _open.TryGetValue(key, out var existing)
                ? existing.Add(value)
                : MetricAggregate.Of(value);
        }
    }

    /// <summary>
    /// Hands back every bucket whose minute has ended, removing it from here;
    /// nothing is handed back twice. The current, still-filling minute stays.
    /// </summary>
    /// <returns>The buckets now ready to write; empty when none are.</returns>
    public IReadOnlyList<MetricMinute> DrainCompleted()
    {
        // The clock is read once per drain, so every bucket is judged against the same boundary.
        var currentMinute = MinuteStart(_timeProvider.GetUtcNow());
        var completed = new List<MetricMinute>();

        lock (_gate)
        {
            // With nothing open, the drain returns early without allocating a replacement
            // dictionary.
            if (_open.Count == 0)
            {
                return completed;
            }

            // A fresh dictionary is built and swapped in, rather than removing entries while the
            // old one is being enumerated.
            var stillOpen = new Dictionary<(MetricSeries, long), MetricAggregate>();
            foreach (var ((series, minute), aggregate) in _open)
            {
                // Any earlier minute is finished, however far back, so buckets missed by a late
                // drain still go out on the next one. A bucket for a minute ahead of the clock
                // stays open.
                if (minute < currentMinute)
                {
                    completed.Add(new MetricMinute(series, minute, aggregate));
                }
                else
                {
                    stillOpen[(series, minute)] = aggregate;
                }
            }

            _open = stillOpen;
        }

        return completed;
    }

    /// <summary>The minute containing an instant, as epoch seconds, floored.</summary>
    public static long MinuteStart(DateTimeOffset at) => Floor(at.ToUnixTimeSeconds(), TimeSpan.SecondsPerMinute);

    /// <summary>
    /// The hour containing an epoch-second instant, floored.
    /// </summary>
    /// <param name="unixSeconds">Any instant, as epoch seconds.</param>
    /// <returns>The top of its hour, as epoch seconds.</returns>
    public static long HourStart(long unixSeconds) => Floor(unixSeconds, TimeSpan.SecondsPerHour);

    /// <summary>
    /// Subtracts the remainder, so 125 floors to 120 and 3599 to 0. For an instant before the epoch
    /// the remainder is negative, so -30 yields 0, which is the later boundary, not the earlier
    /// one.
    /// </summary>
    private static long Floor(long unixSeconds, long bucketSeconds)
        => unixSeconds - unixSeconds % bucketSeconds;
}
