/*
 * Detects sustained trend anomalies in three metrics (temp storage growth, falling free space on
 * volumes, and process memory that keeps climbing) and keeps the still-open ones in memory, keyed
 * by metric and series key. Restore seeds that state from existing records, and Evaluate is then
 * called repeatedly with hourly series and process samples. Each series goes through JudgeRate or
 * JudgeLeak, and Apply turns the verdict into a new, updated or resolved record. Every call
 * returns only the records it created, changed or closed. An anomaly that stays open for
 * RelearnAfter moves that series' history cutoff to its start, so the new level becomes the
 * baseline.
 */
namespace MelteNo.Core.Services;

public sealed class TrendDetector
{
    public const string TempGrowth = "temp.growth";
    public const string VolumeFill = "volume.fill";
    public const string ProcessMemory = "process.memory";

    private readonly TrendDetectionOptions _options;
    /// <summary>
    /// Active anomalies by (metric, key); an entry exists only while its record is Active and is
    /// removed whenever that record is resolved.
    /// </summary>
    private readonly Dictionary<(string, string), AnomalyRecord> _open = new();
    /// <summary>
    /// Unix-second cutoff per series, before which history is ignored when learning what is usual;
    /// set when an anomaly resolves as "new_normal", and read as 0 (no cutoff) when absent.
    /// </summary>
    private readonly Dictionary<(string, string), long> _usualFrom = new();

    public TrendDetector(TrendDetectionOptions? options = null)
    {
        _options = options ?? new TrendDetectionOptions();
    }

    /// <summary>
    /// Stamped onto each record Apply creates; records that are already open keep the flag they
    /// were created with.
    /// </summary>
    public bool Synthetic { get; set; }

    public TimeSpan LeakWindow => _options.LeakWindow;

    public static bool IsTrendMetric(string metric) =>
        metric == TempGrowth || metric == VolumeFill || metric == ProcessMemory;

    /// <summary>
    /// For process memory the floor is the leak margin rather than a rate; any other metric name
    /// throws.
    /// </summary>
    public static double FloorFor(string metric, TrendDetectionOptions? options = null)
    {
        options ??= new TrendDetectionOptions();
        return metric switch
        {
            TempGrowth => options.TempGrowthFloorMbPerHour,
            VolumeFill => options.VolumeFillFloorGbPerHour,
            ProcessMemory => options.LeakMarginMb,
            _ => throw new ArgumentOutOfRangeException(nameof(metric), metric, "not a trend metric"),
        };
    }

    // Open records survive a restart; re-open them, and close those that went stale meanwhile.
    public IReadOnlyList<AnomalyRecord> Restore(IEnumerable<AnomalyRecord> records, DateTimeOffset now)
    {
        var closed = new List<AnomalyRecord>();
        // A "new_normal" record restores its series' cutoff whatever its status, and a later
        // record for the same series overwrites an earlier one.
        foreach (var resolved in records.Where(r => r.ResolvedReason == "new_normal" && IsTrendMetric(r.Metric)))
        {
            _usualFrom[(resolved.Metric, resolved.Key)] = resolved.StartedAt.ToUnixTimeSeconds();
        }

        foreach (var record in records.Where(r => r.Status == AnomalyStatus.Active && IsTrendMetric(r.Metric)))
        {
            // ResolvedAt is the last time the anomaly was seen, not now, because nothing is known
            // about the gap; only these closures are returned, not the re-opened records.
            if (now - record.LastSeenAt >= _options.StaleAfter)
            {
                closed.Add(record with
                {
                    Status = AnomalyStatus.Resolved,
                    ResolvedAt = record.LastSeenAt,
                    ResolvedReason = "stopped_monitoring",
                });
                continue;
            }
            _open[(record.Metric, record.Key)] = record;
        }
        return closed;
    }

    public IReadOnlyList<AnomalyRecord> Evaluate(
        DateTimeOffset now,
        IReadOnlyList<HourPoint> tempSizes,
        IReadOnlyList<HourPoint> volumeFree,
        IReadOnlyList<ProcessPoint> processes,
        // Fetched lazily: only a process whose current trail clears every cheap reason to stay silent
        // is worth the history rows it costs to read.
        Func<string, DateTimeOffset, DateTimeOffset, IReadOnlyList<ProcessPoint>>? readProcessHistory = null)
    {
        var changed = new List<AnomalyRecord>();
        var seen = new HashSet<(string, string)>();

        // ToList copies the matches first, because removing from _open while enumerating it would
        // throw.
        foreach (var stale in _open.Where(o => now - o.Value.LastSeenAt >= _options.StaleAfter).ToList())
        {
            var (key, record) = stale;
            _open.Remove(key);
            changed.Add(record with
            {
                Status = AnomalyStatus.Resolved,
                ResolvedAt = record.LastSeenAt,
                ResolvedReason = "stopped_monitoring",
            });
        }

        // "This hour" is still filling; an incomplete hour is never a sample.
        var thisHour = MetricMinuteAggregator.HourStart(now.ToUnixTimeSeconds());
        tempSizes = tempSizes.Where(p => p.Ts < thisHour).ToList();
        volumeFree = volumeFree.Where(p => p.Ts < thisHour).ToList();

        foreach (var series in tempSizes.GroupBy(p => p.Key))
        {
            // Sign 1 makes growing temp sizes positive deltas.
            var verdict = JudgeRate(series, now, 1, _options.TempGrowthFloorMbPerHour, UsualFrom(TempGrowth, series.Key));
            Apply(changed, seen, now, TempGrowth, series.Key, "megabytes_per_hour", "Storage", null, verdict, verdict?.Severity);
        }
        foreach (var series in volumeFree.GroupBy(p => p.Key))
        {
            // Sign -1 turns falling free space into positive deltas, so "filling" is judged like
            // "growing".
            var verdict = JudgeRate(series, now, -1, _options.VolumeFillFloorGbPerHour, UsualFrom(VolumeFill, series.Key));
            var severity = verdict?.Severity;
            // Free space of the newest complete hour, in the same units as the hourly rate.
            var latest = series.MaxBy(p => p.Ts)!.Mean;
            // A filling volume is severe once the remaining free space at the current rate runs out
            // within the configured time.
            if (verdict is { Actual: > 0 } && latest / verdict.Actual <= _options.FullWithin.TotalHours)
            {
                // For example, 50 GB free filling at 5 GB/h runs out in 10 hours, which is High
                // when FullWithin is 12 hours; the Actual > 0 guard keeps the division meaningful.
                severity = AnomalySeverity.High;
            }
            Apply(changed, seen, now, VolumeFill, series.Key, "gigabytes_per_hour", "Storage", null, verdict, severity);
        }
        foreach (var series in processes.GroupBy(p => p.Name))
        {
            // Processes are grouped by name, so the name is both the series key and the record's
            // process name.
            var verdict = JudgeLeak(series, now, UsualFrom(ProcessMemory, series.Key), readProcessHistory);
            Apply(changed, seen, now, ProcessMemory, series.Key, "megabytes", "Memory", series.Key, verdict, verdict?.Severity);
        }

        // Only series absent from this call's input remain unseen; they are resolved as
        // "returned_to_normal" at now.
        foreach (var key in _open.Keys.Where(key => !seen.Contains(key)).ToList())
        {
            changed.Add(Resolve(key, now, "returned_to_normal"));
        }
        return changed;
    }

    private void Apply(
        List<AnomalyRecord> changed, HashSet<(string, string)> seen, DateTimeOffset now,
        string metric, string key, string unit, string component, string? processName,
        Verdict? verdict, AnomalySeverity? severity)
    {
        // Marked before any early return, so the sweep at the end of Evaluate does not resolve a
        // record that was just kept or updated.
        seen.Add((metric, key));
        _open.TryGetValue((metric, key), out var existing);
        if (verdict is null || !verdict.Holds)
        {
            if (existing is not null)
            {
                changed.Add(Resolve((metric, key), now, "returned_to_normal"));
            }
            return;
        }

        // The caller's severity wins, which lets a filling volume be promoted to High beyond what
        // its rate alone gave.
        var suggested = severity ?? verdict.Severity;
        if (existing is null)
        {
            // Expected and actual are stored rounded to one decimal, while the deviation is
            // computed from the unrounded values.
            var record = new AnomalyRecord(
                Id: Guid.NewGuid().ToString("N"),
                Metric: metric,
                Key: key,
                Unit: unit,
                Component: component,
                ProcessName: processName,
                ExpectedValue: Round(verdict.Expected),
                ActualValue: Round(verdict.Actual),
                DeviationPercent: Deviation(verdict.Actual, verdict.Expected, verdict.Floor),
                Severity: suggested,
                Status: AnomalyStatus.Active,
                StartedAt: verdict.StartedAt,
                ResolvedAt: null,
                LastSeenAt: now,
                BaselineTier: BaselineTier.AllHours,
                Synthetic: Synthetic,
                ResolvedReason: null);
            _open[(metric, key)] = record;
            changed.Add(record);
            return;
        }

        var updated = existing with
        {
            LastSeenAt = now,
            // Escalate, never flap down.
            Severity = suggested > existing.Severity ? suggested : existing.Severity,
        };
        // ActualValue only ever rises, so an open record keeps its peak; the deviation is
        // recomputed against the stored expected value.
        if (verdict.Actual > existing.ActualValue)
        {
            updated = updated with
            {
                ActualValue = Round(verdict.Actual),
                DeviationPercent = Deviation(verdict.Actual, existing.ExpectedValue, verdict.Floor),
            };
        }

        // An open anomaly that outlives its relearn age means the change did stick: stop reporting it,
        // and judge the next reading from its own trail.
        if (now - existing.StartedAt >= _options.RelearnAfter)
        {
            _open.Remove((metric, key));
            // With the cutoff set to the anomaly's start, later judgements of this series learn
            // "usual" only from history since the change.
            _usualFrom[(metric, key)] = existing.StartedAt.ToUnixTimeSeconds();
            changed.Add(updated with
            {
                Status = AnomalyStatus.Resolved,
                ResolvedAt = now,
                ResolvedReason = "new_normal",
            });
            return;
        }

        _open[(metric, key)] = updated;
        changed.Add(updated);
    }

    private AnomalyRecord Resolve((string, string) key, DateTimeOffset now, string reason)
    {
        // Throws if the key is not open; both callers only pass keys taken from _open.
        var record = _open[key];
        _open.Remove(key);
        // Unlike a stale closure, this one counts as seen now.
        return record with { Status = AnomalyStatus.Resolved, ResolvedAt = now, LastSeenAt = now, ResolvedReason = reason };
    }

    private long UsualFrom((string, string) key) =>
        _usualFrom.GetValueOrDefault(key);

    private long UsualFrom(string metric, string key) =>
        UsualFrom((metric, key));

    // A series is growing when its sign-adjusted hourly change stays above its own usual change
    // for every recent hour. Only changes between contiguous hours count.
    private Verdict? JudgeRate(IEnumerable<HourPoint> points, DateTimeOffset now, int sign, double floor, long usualFloor)
    {
        var ordered = points.OrderBy(p => p.Ts).ToList();
        var deltas = new List<(long Hour, double Value)>();
        for (var i = 1; i < ordered.Count; i++)
        {
            if (ordered[i].Ts - ordered[i - 1].Ts == TimeSpan.SecondsPerHour)
            {
                // Each delta is filed under the later hour's timestamp; a missing hour drops a
                // change, so points at 10:00, 11:00 and 13:00 give a single delta filed under
                // 11:00.
                deltas.Add((ordered[i].Ts, sign * (ordered[i].Mean - ordered[i - 1].Mean)));
            }
        }
        // A quick count check; the usual deltas are filtered again below and checked once more.
        if (deltas.Count < _options.RecentHours + _options.MinimumUsualHours)
        {
            return null;
        }

        var recent = deltas.TakeLast(_options.RecentHours).ToList();
        // The newest delta must be at most 2 hours old, and the recent deltas must be consecutive
        // hours: with RecentHours 3, the first and last must be exactly 2 hours apart.
        if (now.ToUnixTimeSeconds() - recent[^1].Hour > 7200
            || recent[^1].Hour - recent[0].Hour != (_options.RecentHours - 1) * TimeSpan.SecondsPerHour)
        {
            return null;
        }
        // The usual window reaches back UsualWindow from now, but never before the series' cutoff.
        var usualFrom = Math.Max(now.ToUnixTimeSeconds() - (long)_options.UsualWindow.TotalSeconds, usualFloor);
        var usual = deltas.Where(c => c.Hour < recent[0].Hour && c.Hour >= usualFrom).Select(c => c.Value).ToList();
        if (usual.Count < _options.MinimumUsualHours)
        {
            return null;
        }

        var mean = usual.Average();
        // Population standard deviation of the usual deltas.
        var stdDev = Math.Sqrt(usual.Sum(v => (v - mean) * (v - mean)) / usual.Count);
        // Never less than the growth that already costs actual time to deal with.
        var line = mean + Math.Max(_options.DeviationsAbove * stdDev, floor);
        // For example, usual mean 2, deviation 1, DeviationsAbove 3 and floor 5 give a line of 2 +
        // max(3, 5) = 7, and every recent delta must exceed 7.
        var holds = recent.All(r => r.Value > line);

        var currentMean = recent.Average(r => r.Value);
        // Strength is counted in deviations, with the deviation floored at floor / DeviationsAbove
        // so a flat history does not make any change look enormous.
        var strength = (currentMean - mean) / Math.Max(stdDev, floor / _options.DeviationsAbove);
        return new Verdict(
            Holds: holds,
            Expected: mean,
            Actual: currentMean,
            Floor: floor,
            StartedAt: DateTimeOffset.FromUnixTimeSeconds(recent[0].Hour - TimeSpan.SecondsPerHour),
            Severity: strength >= _options.SevereDeviations ? AnomalySeverity.High : AnomalySeverity.Medium);
    }

    // Steady growth over the leak window that takes a process clear of its own usual high.
    private Verdict? JudgeLeak(IGrouping<string, ProcessPoint> points, DateTimeOffset now, long usualFloor, Func<string, DateTimeOffset, DateTimeOffset, IReadOnlyList<ProcessPoint>>? readHistory)
    {
        var windowStart = (now - _options.LeakWindow).ToUnixTimeSeconds();
        // Only samples inside the leak window and after the series' cutoff count.
        var window = points.Where(p => p.Ts >= windowStart && p.Ts >= usualFloor).OrderBy(p => p.Ts).ToList();
        if (window.Count < _options.LeakMinimumSamples)
        {
            return null;
        }

        var (slope, rSquared) = Fit(window);
        // Requires both a steep enough climb in MB per hour and a good straight-line fit, so spiky
        // memory use is left alone.
        if (slope < _options.LeakMinimumSlopeMbPerHour || rSquared < _options.LeakMinimumRSquared)
        {
            return null;
        }

        var historyFrom = Math.Max(usualFloor, (now - _options.LeakUsualWindow).ToUnixTimeSeconds());
        // History is read only once the cheap reasons to leave the process alone are out of the way;
        // its usual high is the 95th percentile of that history.
        IReadOnlyList<ProcessPoint> prior = readHistory is not null
            ? readHistory(points.Key, DateTimeOffset.FromUnixTimeSeconds(historyFrom), DateTimeOffset.FromUnixTimeSeconds(windowStart))
            : points.Where(p => p.Ts >= historyFrom && p.Ts < windowStart).OrderBy(p => p.Ts).ToList();
        // The span is taken from the first and last rows, so history must arrive in time order.
        if (prior.Count == 0 || prior[^1].Ts - prior[0].Ts < _options.LeakMinimumHistory.TotalSeconds)
        {
            return null;
        }
        var expected = Percentile(prior.Select(p => p.MemoryMb).ToList(), 0.95);
        var actual = window[^1].MemoryMb;
        // For example, a usual high of 800 MB with a 200 MB margin holds once the latest sample
        // reaches 1000 MB.
        var holds = actual >= expected + _options.LeakMarginMb;

        // Only 'severe' once it is past 1000 MB clear of its own high tide.
        return new Verdict(
            Holds: holds,
            Expected: expected,
            Actual: actual,
            Floor: _options.LeakMarginMb,
            StartedAt: DateTimeOffset.FromUnixTimeSeconds(window[0].Ts),
            Severity: actual - expected >= 1000 ? AnomalySeverity.High : AnomalySeverity.Medium);
    }

    /// <summary>
    /// Least-squares line with x in hours since the first sample; for samples at 0, 1 and 2 h of
    /// 100, 110 and 120 MB it gives slope 10 and R² 1.
    /// </summary>
    private static (double Slope, double RSquared) Fit(IReadOnlyList<ProcessPoint> points)
    {
        var t0 = points[0].Ts;
        var x = points.Select(p => (p.Ts - t0) / 3600.0).ToArray();
        var y = points.Select(p => p.MemoryMb).ToArray();
        var meanX = x.Average();
        var meanY = y.Average();
        double num = 0, denX = 0, denY = 0;
        for (var i = 0; i < x.Length; i++)
        {
            num += (x[i] - meanX) * (y[i] - meanY);
            denX += (x[i] - meanX) * (x[i] - meanX);
            denY += (y[i] - meanY) * (y[i] - meanY);
        }
        if (denX == 0 || denY == 0)
        {
            // No time spread, or no change at all: nothing to report as a slope.
            return (0, 0);
        }
        // R² is the squared correlation, in [0, 1].
        return (num / denX, num * num / (denX * denY));
    }

    /// <summary>
    /// Nearest-rank percentile; it sorts the caller's list in place, and an empty list would make
    /// Math.Clamp throw, which the single caller rules out.
    /// </summary>
    private static double Percentile(List<double> values, double p)
    {
        values.Sort();
        // With 10 values and p 0.95, the rank is ceil(9.5) - 1 = 9, the largest value.
        var rank = (int)Math.Ceiling(p * values.Count) - 1;
        return values[Math.Clamp(rank, 0, values.Count - 1)];
    }

    // Relative to the usual value, never less than one unit's worth of it: a value that goes from
    // nothing to something would otherwise divide by zero.
    private static double Deviation(double actual, double expected, double floor) =>
        Math.Round((actual - expected) / Math.Max(expected, floor) * 100);

    private static double Round(double value) => Math.Round(value, 1);

    /// <summary>
    /// Floor travels with the verdict so that Apply can compute the deviation against the same
    /// floor the judgement used.
    /// </summary>
    private sealed record Verdict(bool Holds, double Expected, double Actual, double Floor, DateTimeOffset StartedAt, AnomalySeverity Severity);
}
