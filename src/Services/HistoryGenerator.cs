namespace MelteNo.Core.Services;

/// <summary>
/// Turns a <see cref="HistoryProfile"/> into the per-minute values a real run of the agent
/// would have written, ending at the given moment. The output goes into the same
/// <see cref="MetricHistoryStore"/> through the same <see cref="MetricHistoryStore.Write"/> the
/// sampler uses, so seeded history is read exactly as real history is.
/// </summary>
public static class HistoryGenerator
{
    /// <summary>
    /// Returns one heartbeat per covered minute plus one value per series whose cadence falls on
    /// that minute, oldest first; off hours yield nothing at all for that minute.
    /// </summary>
    public static IReadOnlyList<MetricMinute> Generate(
        HistoryProfile profile, DateTimeOffset end, TimeZoneInfo? timeZone = null)
    {
        timeZone ??= TimeZoneInfo.Local;
        var random = new Random(profile.Seed);
        var endMinute = MetricMinuteAggregator.MinuteStart(end);
        // Minutes are Unix seconds on minute starts, so Days 7 gives a start 7 × 1440 × 60 =
        // 604800 seconds before the end minute; the end minute itself is excluded.
        var start = endMinute - (long)(profile.Days * 1440) * 60;
        var off = profile.OffHours?.ToHashSet() ?? [];

        var output = new List<MetricMinute>();
        for (var minute = start; minute < endMinute; minute += 60)
        {
            // Off hours and work hours are judged on the local clock, so the same profile seeded
            // in another time zone shifts its busy hours.
            var local = TimeZoneInfo.ConvertTimeFromUtc(
                DateTimeOffset.FromUnixTimeSeconds(minute).UtcDateTime, timeZone);
            if (off.Contains(local.Hour))
                continue;

            // The heartbeat: one observation per covered minute, so a minute in which a series
            // below has no event is known to be covered and its level is legitimately zero.
            output.Add(new MetricMinute(MetricSeries.MonitoredMinute, minute, MetricAggregate.Of(1)));

            // Counts down to 1 for the last generated minute, never 0, because the end minute is
            // excluded; event offsets are measured on this count.
            var minutesBeforeEnd = (int)((endMinute - minute) / 60);
            foreach (var series in profile.Series)
            {
                // Cadence is aligned to absolute Unix minutes, not to the start, so EveryMinutes 5
                // fires on minutes divisible by 5 whatever Days is; zero or negative means every
                // minute.
                if (minute / 60 % Math.Max(1, series.EveryMinutes) != 0)
                    continue;
                // The shared Random is drawn in minute then series order, so adding, removing or
                // reordering a series changes every later noisy value for the same seed.
                var value = Value(series, local, minute - start, minutesBeforeEnd, random);
                output.Add(new MetricMinute(
                    new MetricSeries(series.Metric, series.Key ?? string.Empty, series.Unit),
                    minute, MetricAggregate.Of(value)));
            }
        }
        return output;
    }

    private static double Value(
        ProfileSeries series, DateTime local, long secondsFromStart, int minutesBeforeEnd, Random random)
    {
        var weekend = local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        var inWorkHours = local.Hour >= series.WorkStartHour && local.Hour < series.WorkEndHour;

        // Trend grows from the first generated minute: PerHour 2 makes a value 48 higher a day
        // later, before work hours, events and noise.
        var value = series.Level + series.PerHour * secondsFromStart / 3600.0;
        if (inWorkHours)
            value += series.WorkHoursAdd * (weekend ? series.WeekendFactor : 1);

        foreach (var e in series.Events ?? [])
        {
            // An event covers the minutes whose count runs from StartMinutesBeforeEnd down to
            // StartMinutesBeforeEnd - DurationMinutes + 1; events may overlap and their additions
            // sum.
            var into = e.StartMinutesBeforeEnd - minutesBeforeEnd;
            if (into < 0 || into >= e.DurationMinutes)
                continue;
            // A ramp reaches its full Add on its last minute: Add 30 over 3 minutes gives 10, 20,
            // 30.
            value += e.Type == "ramp"
                ? e.Add * (into + 1) / e.DurationMinutes
                : e.Add;
        }

        value += series.Noise * Gaussian(random);
        // Noise and negative adds are clamped at zero, and percent series also at 100, after all
        // contributions are summed.
        value = Math.Max(0, value);
        return series.Unit == "percent" ? Math.Min(100, value) : value;
    }

    /// <summary>
    /// A Gaussian(0,1) from two uniforms of the seeded <see cref="Random"/>, so the
    /// file's seed pins the whole history and a run is reproducible.
    /// </summary>
    private static double Gaussian(Random random)
    {
        // Taking 1 minus NextDouble keeps u1 in (0, 1], so the log never sees zero.
        var u1 = 1 - random.NextDouble();
        var u2 = random.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    /// <summary>
    /// The story's incidents as <see cref="AnomalyRecord"/>s, resolved against the same
    /// <see cref="AnomalyRules"/> the detector judges by. An entry that cannot be resolved
    /// throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static IReadOnlyList<AnomalyRecord> Anomalies(HistoryProfile profile, DateTimeOffset end)
    {
        var output = new List<AnomalyRecord>();
        var endMinute = MetricMinuteAggregator.MinuteStart(end);
        var endTime = DateTimeOffset.FromUnixTimeSeconds(endMinute);

        // Indexes are 1-based so error messages match the entry's position as a person counts it.
        foreach (var (a, index) in (profile.Anomalies ?? []).Select((a, i) => (a, i + 1)))
        {
            var rule = AnomalyRules.For(a.Metric);
            var trend = TrendDetector.IsTrendMetric(a.Metric);
            // Trend metrics have no line rule but are still judged, so either kind is accepted.
            if (rule is null && !trend)
                throw Bad(index, a, "not a judged metric");

            var severity = a.Severity switch
            {
                "low" => AnomalySeverity.Low,
                "medium" => AnomalySeverity.Medium,
                "high" => AnomalySeverity.High,
                _ => (AnomalySeverity?)null,
            } ?? throw Bad(index, a, $"severity \"{a.Severity}\" is not low, medium or high");

            var tier = (a.BaselineTier ?? "all_hours") switch
            {
                "all_hours" => BaselineTier.AllHours,
                "hour_of_day" => BaselineTier.HourOfDay,
                "day_type_hour" => BaselineTier.DayTypeHour,
                "hour_of_week" => BaselineTier.HourOfWeek,
                _ => (BaselineTier?)null,
            } ?? throw Bad(index, a, $"baselineTier \"{a.BaselineTier}\" is not a tier");

            // A duration must fit within the offset so the resolved time is never after the end;
            // no duration means the anomaly is still open.
            if (a.StartMinutesBeforeEnd <= 0
                || a.DurationMinutes is { } seenFor && (seenFor <= 0 || seenFor > a.StartMinutesBeforeEnd))
                throw Bad(index, a, "it must start before the end, and a duration must be positive and end by the end");

            // Only a resolved anomaly carries a reason, defaulting to returned_to_normal; an open
            // one always has null.
            var resolvedReason = a.DurationMinutes is null
                ? null
                : a.ResolvedReason ?? "returned_to_normal";
            if (resolvedReason is not (null or "returned_to_normal" or "new_normal" or "stopped_monitoring"))
                throw Bad(index, a, $"resolvedReason \"{a.ResolvedReason}\" is not returned_to_normal, new_normal or stopped_monitoring");

            var key = a.Key ?? string.Empty;
            // Unit comes from the entry, else the trend unit, else the first series of that
            // metric; with none of these the entry is rejected.
            var unit = a.Unit
                ?? (trend
                    ? TrendUnit(a.Metric)
                    : profile.Series.FirstOrDefault(s => s.Metric == a.Metric)?.Unit)
                ?? throw Bad(index, a, "no unit: give one, or a series for this metric");

            var startedAt = endTime.AddMinutes(-a.StartMinutesBeforeEnd);
            DateTimeOffset? resolvedAt = a.DurationMinutes is { } length
                ? startedAt.AddMinutes(length)
                : null;
            // The floor stops the increase from exploding on a tiny expected value: expected 0,
            // actual 50, floor 100 gives 50%, not a divide by zero.
            var floor = rule?.Floor ?? TrendDetector.FloorFor(a.Metric, null);

            // Each run makes fresh ids, so a repeat seed gives equal records with different ids.
            output.Add(new AnomalyRecord(
                Id: Guid.NewGuid().ToString("N"),
                Metric: a.Metric,
                Key: key,
                Unit: unit,
                Component: rule?.Component
                    ?? (a.Metric == "process.memory" ? "Memory" : "Storage"),
                ProcessName: a.ProcessName
                    ?? (a.Metric == "process.memory" ? key : null),
                ExpectedValue: a.Expected,
                ActualValue: a.Actual,
                DeviationPercent: Math.Round((a.Actual - a.Expected) / Math.Max(a.Expected, floor) * 100),
                Severity: severity,
                Status: resolvedAt is null ? AnomalyStatus.Active : AnomalyStatus.Resolved,
                StartedAt: startedAt,
                ResolvedAt: resolvedAt,
                LastSeenAt: resolvedAt ?? endTime,
                BaselineTier: tier,
                Synthetic: true,
                ResolvedReason: resolvedReason));
        }
        return output;

        static InvalidDataException Bad(int index, ProfileAnomaly a, string why) =>
            new($"anomaly {index} ({a.Metric}): {why}");
    }

    /// <summary>
    /// The unit a trend metric is judged and recorded in when the anomaly itself omits one.
    /// </summary>
    private static string TrendUnit(string metric) => metric switch
    {
        "temp.growth" => "megabytes_per_hour",
        "volume.fill" => "gigabytes_per_hour",
        _ => "megabytes",
    };
}
