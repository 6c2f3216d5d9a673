/*
 * Keeps a running mean and variance of each metric series at four granularities of local time: all
 * hours, hour of day, weekday-or-weekend hour and hour of week. Update folds each finite sample
 * into all four buckets and marks them dirty. Read returns the most specific bucket with enough
 * samples. TakeDirty and TakeReset drain pending changes, while Load restores saved statistics
 * without marking them dirty.
 */
namespace MelteNo.Core.Services;

public readonly record struct BaselineStats(long Count, double Mean, double Variance)
{
    public double StandardDeviation => Math.Sqrt(Math.Max(0, Variance));
}

public readonly record struct BaselineKey(MetricSeries Series, BaselineTier Tier, int Bucket);

public readonly record struct BaselineReading(BaselineTier Tier, BaselineStats Stats);

public sealed class MetricBaselines
{
    /// <summary>
    /// Read accepts any other tier after 180 samples, but AllHours needs 1,440, a full day of
    /// minutes.
    /// </summary>
    public const long MatureMinutes = 3L * 60L;
    public const long AllHoursMatureMinutes = 24L * 60L;
    private const double MemoryDays = 28d;
    /// <summary>
    /// Ordered from least to most specific, so Read walks it backwards to prefer the narrowest
    /// mature tier.
    /// </summary>
    private static readonly BaselineTier[] Tiers =
    [
        BaselineTier.AllHours, BaselineTier.HourOfDay,
        BaselineTier.DayTypeHour, BaselineTier.HourOfWeek
    ];
    private readonly TimeZoneInfo _timeZone;
    private readonly Dictionary<BaselineKey, BaselineStats> _stats = new();
    private readonly HashSet<BaselineKey> _dirty = [];
    private readonly HashSet<MetricSeries> _reset = [];

    public MetricBaselines(TimeZoneInfo? timeZone = null) =>
        _timeZone = timeZone ?? TimeZoneInfo.Local;

    public int Count => _stats.Count;
    public bool HasPendingReset => _reset.Count > 0;

    public void Load(BaselineKey key, BaselineStats stats) => _stats[key] = stats;

    public void Update(MetricSeries series, long minuteStartUnixSeconds, double value)
    {
        // NaN and infinities are dropped so they cannot spoil every bucket's mean.
        if (!double.IsFinite(value))
        {
            return;
        }
        var local = LocalTime(minuteStartUnixSeconds);
        foreach (BaselineTier tier in Tiers)
        {
            var key = new BaselineKey(series, tier, Bucket(tier, local));
            // A missing key yields default stats (0, 0, 0), so the first sample gives count 1,
            // weight 1, a mean equal to the value and variance 0.
            _stats.TryGetValue(key, out var previous);
            long count = previous.Count + 1L;
            // Weight is 1/count, an exact average, until it drops to the tier's floor, after which
            // older samples fade exponentially. For example, an HourOfWeek bucket gets 60 samples
            // a week, and its floor of 168/40320 = 1/240 is reached after 240 samples, about 28
            // days.
            double weight = Math.Max(1d / count, MinimumWeight(tier));
            double delta = value - previous.Mean;
            double mean = previous.Mean + weight * delta;
            double variance = (1d - weight) * (previous.Variance + weight * delta * delta);
            _stats[key] = new BaselineStats(count, mean, variance);
            _dirty.Add(key);
        }
    }

    public BaselineReading? Read(MetricSeries series, long minuteStartUnixSeconds)
    {
        var local = LocalTime(minuteStartUnixSeconds);
        for (int index = Tiers.Length - 1; index >= 0; index--)
        {
            BaselineTier tier = Tiers[index];
            if (_stats.TryGetValue(new BaselineKey(series, tier, Bucket(tier, local)), out var stats)
                && stats.Count >= (tier == BaselineTier.AllHours ? AllHoursMatureMinutes : MatureMinutes))
            {
                return new BaselineReading(tier, stats);
            }
        }
        return null;
    }

    public void Reset(MetricSeries series)
    {
        // Keys are copied to a list because the dictionary is changed while they are visited. They
        // also leave the dirty set so TakeDirty never looks up a removed key.
        foreach (BaselineKey key in _stats.Keys.Where(k => k.Series == series).ToList())
        {
            _stats.Remove(key);
            _dirty.Remove(key);
        }
        _reset.Add(series);
    }

    public MetricBaselines CreateEmpty() => new(_timeZone);

    /// <summary>
    /// Replaces one series with the statistics of that series from another
    /// set of baselines, marking the series as reset and its keys as dirty.
    /// </summary>
    public void ReplaceWith(MetricSeries series, MetricBaselines learned)
    {
        // Resetting first means no old bucket for this series survives unless the learned set has
        // it.
        Reset(series);
        foreach (var (key, stats) in learned._stats)
        {
            if (key.Series == series)
            {
                _stats[key] = stats;
                _dirty.Add(key);
            }
        }
    }

    public IReadOnlyList<MetricSeries> TakeReset()
    {
        var result = _reset.ToList();
        _reset.Clear();
        return result;
    }

    public IReadOnlyList<(BaselineKey Key, BaselineStats Stats)> TakeDirty()
    {
        // Pairs each dirty key with its current statistics, then clears the set so each change is
        // handed out once.
        var result = _dirty.Select(key => (key, _stats[key])).ToList();
        _dirty.Clear();
        return result;
    }

    public DateTime LocalTime(long unixSeconds) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime, _timeZone);

    /// <summary>
    /// DayTypeHour gives 0–23 on weekdays and 24–47 on weekends, and HourOfWeek counts Sunday as
    /// day 0. So Saturday 14:00 maps to 24 + 14 = 38 and 6 × 24 + 14 = 158.
    /// </summary>
    public static int Bucket(BaselineTier tier, DateTime local) => tier switch
    {
        BaselineTier.AllHours => 0,
        BaselineTier.HourOfDay => local.Hour,
        BaselineTier.DayTypeHour => (IsWeekend(local) ? TimeSpan.HoursPerDay : 0) + local.Hour,
        BaselineTier.HourOfWeek => (int)local.DayOfWeek * TimeSpan.HoursPerDay + local.Hour,
        _ => throw new ArgumentOutOfRangeException(nameof(tier))
    };

    private static bool IsWeekend(DateTime local) =>
        local.DayOfWeek == DayOfWeek.Saturday || local.DayOfWeek == DayOfWeek.Sunday;

    private static double MinimumWeight(BaselineTier tier) =>
        (tier == BaselineTier.AllHours ? 1 : tier == BaselineTier.HourOfDay ? 24
        : tier == BaselineTier.DayTypeHour ? 48 : 168) / (MemoryDays * TimeSpan.MinutesPerDay);
}
