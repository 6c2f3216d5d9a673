/*
 * Turns per-minute metric aggregates into anomaly cases that open, escalate and resolve, with
 * state kept for each series. Process sorts minutes by start time, closes any case left open
 * across a long gap, and then Judge compares a rolling window average against a line set above the
 * series' baseline. Values above the line are held back from the baseline until they either open a
 * case or prove to be a blip. While a case is open, values feed a separate relearning baseline
 * instead of the real one. Restore puts open cases into the per-series state, so calling it before
 * Process lets later minutes update those cases instead of opening new ones.
 */
using MelteNo.Core;

namespace MelteNo.Core.Services;

/// <summary>
/// Turns "this metric moved" into an alert a user acts on. It tracks each metric series'
/// deviation from its usual level.
/// </summary>
public sealed class AnomalyDetector
{
    private readonly MetricBaselines _baselines;
    private readonly AnomalyDetectionOptions _options;
    /// <summary>
    /// Per-series state, kept between calls; entries are created on first sight and never removed
    /// here.
    /// </summary>
    private readonly Dictionary<MetricSeries, SeriesState> _states = [];

    public AnomalyDetector(MetricBaselines baselines, AnomalyDetectionOptions? options = null)
    {
        _baselines = baselines;
        _options = options ?? new();
    }

    /// <summary>Synthetic records are marked so they can never read as real events.</summary>
    public bool Synthetic { get; set; }

    public double LineFor(BaselineReading reading, AnomalyRule rule) => Line(reading, rule);

    /// <summary>An open case carried across restarts so it neither duplicates nor vanishes.</summary>
    public void Restore(IEnumerable<AnomalyRecord> open)
    {
        // Only still-active cases whose metric still has a rule come back. LastTs stays 0, so
        // until a minute arrives for the series, only ResolveStale can time these cases out.
        foreach (var record in open.Where(r => r.Status == AnomalyStatus.Active && AnomalyRules.For(r.Metric) is not null))
        {
            var series = new MetricSeries(record.Metric, record.Key, record.Unit);
            State(series).Open = record;
        }
    }

    /// <summary>Resolves cases whose series has gone quiet beyond the stale timeout.</summary>
    public IReadOnlyList<AnomalyRecord> ResolveStale(DateTimeOffset now)
    {
        var closed = new List<AnomalyRecord>();
        foreach (var state in _states.Values)
        {
            var open = state.Open;
            // Staleness is measured from the case's last seen time against wall-clock now, not
            // from minute timestamps, and the resolution time is back-dated to LastSeenAt.
            if (open is null || now - open.LastSeenAt < _options.StaleAfter) continue;
            closed.Add(open with { Status = AnomalyStatus.Resolved, ResolvedAt = open.LastSeenAt, ResolvedReason = "stopped_monitoring" });
            state.Open = null;
            // As in CloseAfterGap, the closed case's relearning does not carry into the next one.
            state.Under = 0;
            state.Relearning = null;
        }
        return closed;
    }

    /// <summary>Folds closed minutes into the detector, oldest first.</summary>
    public IReadOnlyList<AnomalyRecord> Process(IReadOnlyList<MetricMinute> minutes, Func<AnomalyAttribution, string?>? attribute = null)
    {
        // Keyed by Id, so a case touched in several minutes of one batch is returned once, in its
        // latest form.
        var results = new Dictionary<string, AnomalyRecord>();
        // Oldest first matters, because gap checks, window eviction and the Over and Under counts
        // all assume rising minute starts.
        foreach (var minute in minutes.OrderBy(m => m.MinuteStartUnixSeconds))
        {
            var rule = AnomalyRules.For(minute.Series.Metric);
            if (rule is null || minute.Aggregate.Count == 0) continue;
            var closed = CloseAfterGap(minute.Series, minute.MinuteStartUnixSeconds);
            if (closed is not null) results[closed.Id] = closed;
            if (Judge(minute.Series, rule, minute.MinuteStartUnixSeconds, minute.Aggregate.Mean, attribute) is { } record)
                results[record.Id] = record;
        }
        return results.Values.ToList();
    }

    private AnomalyRecord? CloseAfterGap(MetricSeries series, long ts)
    {
        if (!_states.TryGetValue(series, out var state) || state.Open is not { } open || state.LastTs == 0) return null;
        // The gap is measured between minute starts: with a StaleAfter of 10 minutes, minutes at 0
        // and 600 close the case, while 0 and 540 do not.
        if (ts - state.LastTs < _options.StaleAfter.TotalSeconds) return null;
        state.Open = null;
        state.Under = 0;
        state.Relearning = null;
        return open with { Status = AnomalyStatus.Resolved, ResolvedAt = open.LastSeenAt, ResolvedReason = "stopped_monitoring" };
    }

    private AnomalyRecord? Judge(MetricSeries series, AnomalyRule rule, long ts, double value, Func<AnomalyAttribution, string?>? attribute)
    {
        var state = State(series);
        // Minutes more than 120 seconds apart break the run. Held values are learned as normal,
        // the counters reset and the window restarts, so an over streak cannot span a gap.
        if (state.LastTs != 0 && ts - state.LastTs > 120)
        {
            LearnPending(state, series);
            state.Over = 0;
            state.Under = 0;
            state.Window.Clear();
        }
        state.LastTs = ts;
        state.Window.Enqueue((ts, value));
        while (state.Window.Peek().t <= ts - _options.WindowMinutes * 60L) state.Window.Dequeue();

        var reading = _baselines.Read(series, ts);
        // Without a baseline, or with too short a window, nothing is judged. Values above the line
        // are still held back so a warm-up spike does not raise the baseline, and while a case is
        // open the baseline is left alone.
        if (reading is null || state.Window.Count < _options.MinimumWindowMinutes)
        {
            if (state.Open is null)
            {
                if (reading is not null && value > Line(reading.Value, rule))
                    state.Pending.Add((ts, value));
                else
                    _baselines.Update(series, ts, value);
            }
            return null;
        }

        var (tier, stats) = reading.Value;
        var k = DeviationsAbove(tier);
        var line = Line(reading.Value, rule);
        var recent = state.Window.Average(w => w.v);
        var over = recent > line;
        // Case times use the end of the minute, one minute after its start.
        var now = DateTimeOffset.FromUnixTimeSeconds(ts + 60);

        if (state.Open is { } open)
        {
            // During a case the real baseline stops learning. Values go to a fresh baseline that
            // replaces it if the case lasts long enough.
            state.Relearning ??= _baselines.CreateEmpty();
            state.Relearning.Update(series, ts, value);
            // Under counts consecutive minutes at or below the line, and the post-increment sets
            // UnderSince only on the first minute of a run.
            if (over) state.Under = 0;
            else if (state.Under++ == 0) state.UnderSince = ts;

            var updated = open with { LastSeenAt = now };
            // ActualValue keeps the highest window average seen, so the case reports its peak.
            if (over && recent > open.ActualValue)
                updated = updated with { ActualValue = Round(recent), DeviationPercent = Deviation(recent, open.ExpectedValue, rule) };
            updated = updated with { Severity = Escalate(updated, stats, rule, k, now) };

            // Resolution is back-dated to the first quiet minute of the run.
            if (state.Under >= _options.CloseAfterMinutes)
            {
                var resolvedAt = DateTimeOffset.FromUnixTimeSeconds(state.UnderSince);
                updated = updated with { Status = AnomalyStatus.Resolved, ResolvedAt = resolvedAt, LastSeenAt = resolvedAt, ResolvedReason = "returned_to_normal" };
                state.Open = null;
                state.Under = 0;
                state.Relearning = null;
            }
            else if (now - open.StartedAt >= _options.RelearnAfter)
            {
                // A case lasting RelearnAfter becomes the new normal: the relearned baseline
                // replaces the old one and the window restarts against it.
                updated = updated with { Status = AnomalyStatus.Resolved, ResolvedAt = now, ResolvedReason = "new_normal" };
                _baselines.ReplaceWith(series, state.Relearning);
                state.Open = null;
                state.Under = 0;
                state.Relearning = null;
                state.Window.Clear();
            }
            else state.Open = updated;
            return updated;
        }

        // Below the line with no case open, the held values were a blip, so they and this value
        // are learned.
        if (!over)
        {
            state.Over = 0;
            LearnPending(state, series);
            _baselines.Update(series, ts, value);
            return null;
        }

        state.Over++;
        state.Pending.Add((ts, value));
        if (state.Over < _options.OpenAfterMinutes) return null;

        // The case starts at the oldest held value, which can predate the streak, for example
        // values held during warm-up.
        var startedAt = DateTimeOffset.FromUnixTimeSeconds(state.Pending[0].t);
        state.Pending.Clear();
        state.Over = 0;
        var expected = Round(stats.Mean);
        var record = new AnomalyRecord(
            Guid.NewGuid().ToString("N"), series.Metric, series.Key, series.Unit, rule.Component, attribute?.Invoke(rule.Attribution),
            expected, Round(recent), Deviation(recent, expected, rule), AnomalySeverity.Low, AnomalyStatus.Active,
            startedAt, null, now, tier, Synthetic, null);
        record = record with { Severity = Escalate(record, stats, rule, k, now) };
        state.Open = record;
        return record;
    }

    private AnomalySeverity Escalate(AnomalyRecord record, BaselineStats stats, AnomalyRule rule, double k, DateTimeOffset now)
    {
        // Floor divided by k sets a minimum spread, so a value at a line set by the floor sits k
        // spreads up. Mean 40, sd 2, floor 10 and k 3 give a spread of 3.33, and an actual of 60
        // scores 6.
        var spread = Math.Max(stats.StandardDeviation, rule.Floor / k);
        var above = (record.ActualValue - stats.Mean) / spread;
        var gravity = AnomalySeverity.Low;
        // Medium needs either a severe distance or a long run. High also needs the value to exceed
        // the rule's absolute BadAbove limit, and the rule's maximum caps both.
        if (above >= _options.SevereDeviations || now - record.StartedAt >= _options.LongRunning) gravity = AnomalySeverity.Medium;
        if (above >= _options.SevereDeviations && rule.BadAbove is { } bad && record.ActualValue > bad) gravity = AnomalySeverity.High;
        if (gravity > rule.MaximumSeverity) gravity = rule.MaximumSeverity;
        // Severity never drops during a case's life.
        return gravity <= record.Severity ? record.Severity : gravity;
    }

    private double DeviationsAbove(BaselineTier tier) => tier == BaselineTier.AllHours
        ? _options.AllHoursDeviationsAbove
        : _options.DeviationsAbove;

    /// <summary>
    /// The line is the mean plus the larger of k deviations or the rule's floor: mean 40, sd 5, k 3
    /// and floor 10 give 55, and sd 2 gives 50.
    /// </summary>
    private double Line(BaselineReading reading, AnomalyRule rule)
        => reading.Stats.Mean + Math.Max(DeviationsAbove(reading.Tier) * reading.Stats.StandardDeviation, rule.Floor);

    private void LearnPending(SeriesState state, MetricSeries series)
    {
        foreach (var (t, v) in state.Pending) _baselines.Update(series, t, v);
        state.Pending.Clear();
    }

    /// <summary>
    /// The percent is taken against at least the floor, so a tiny expected value cannot inflate it:
    /// expected 2, actual 12 and floor 10 give 100, not 500.
    /// </summary>
    private static double Deviation(double actual, double expected, AnomalyRule rule)
        => Math.Round((actual - expected) / Math.Max(expected, rule.Floor) * 100d);

    private static double Round(double value) => Math.Round(value, 1);

    private SeriesState State(MetricSeries series)
    {
        if (!_states.TryGetValue(series, out var state)) _states[series] = state = new();
        return state;
    }

    private sealed class SeriesState
    {
        /// <summary>
        /// Minute start and mean of recent minutes, averaged to form the value judged against the
        /// line.
        /// </summary>
        public Queue<(long t, double v)> Window { get; } = new();
        public MetricBaselines? Relearning { get; set; }
        /// <summary>
        /// Values above the line that have not yet been learned into the baseline.
        /// </summary>
        public List<(long t, double v)> Pending { get; } = [];
        /// <summary>
        /// Start of the last judged minute; 0 means none yet.
        /// </summary>
        public long LastTs { get; set; }
        public int Over { get; set; }
        public int Under { get; set; }
        /// <summary>
        /// Start of the current run of quiet minutes in an open case.
        /// </summary>
        public long UnderSince { get; set; }
        public AnomalyRecord? Open { get; set; }
    }
}
