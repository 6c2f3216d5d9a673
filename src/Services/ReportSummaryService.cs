/*
 * Builds the device's usage report for a 24-hour or 7-day window and keeps each built report for a
 * short time, keyed by the period string. On a cache miss, Build opens the history store and reads
 * hour aggregates once per metric key. It passes those rows to small reducers that turn them into
 * totals, time buckets, hour-of-day profiles, volume and temp changes, and program rankings. If
 * the store cannot be opened, or an SQLite read fails, it returns a report with HistoryAvailable
 * false and a message. Last-scan data is attached after the cache on every call, so cached and
 * fresh reports both carry the current scan times.
 */
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Serves the history the agent keeps on this device behind /api/diagnostics/report-summary. Maps the
/// store's hour aggregates with a wall-clock language: a period is exactly 24 hours or 7 calendar days,
/// hour-of-day buckets agree with the clock the user reads, and every number names its unit.
/// </summary>
public sealed class ReportSummaryService
{
    public const string Day = "24h";

    public const string Week = "7d";
    /// <summary>
    /// A cached report is reused only while it is strictly younger than this; at exactly 60 seconds
    /// old it is rebuilt.
    /// </summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    /// <summary>Programs Hogs names on each axis.</summary>
    public const int TopPrograms = 5;

    private readonly MetricHistoryStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly TimeZoneInfo _timeZone;
    private readonly LastStorageScanStore? _lastScans;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the period string as passed to Get; each entry holds the built report and the
    /// instant it was built.
    /// </summary>
    private readonly Dictionary<string, (ReportSummaryDto Value, DateTimeOffset At)> _cache = [];

    public ReportSummaryService(MetricHistoryStore store, TimeProvider? timeProvider = null,
        TimeZoneInfo? timeZone = null, LastStorageScanStore? lastScans = null)
    {
        _lastScans = lastScans;
        _store = store;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _timeZone = timeZone ?? TimeZoneInfo.Local;
    }

    /// <summary>
    /// Get does not call this. Any other string builds a 24-hour report, because Build only tests
    /// for Week, and that report is cached under that string.
    /// </summary>
    public static bool IsPeriod(string? period) => period is Day or Week;

    public ReportSummaryDto Get(string period)
    {
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            if (_cache.TryGetValue(period, out var cached) && now - cached.At < CacheFor)
                return WithLastScans(cached.Value);
        }
        // Building happens outside the lock, so two concurrent misses for one period can both
        // build; the later write replaces the earlier entry.
        var built = Build(period, now);
        lock (_gate) _cache[period] = (built, now);
        return WithLastScans(built);
    }

    /// <summary>
    /// Last-scan fields are outside the summary cache: a sweep updates them without invalidating cached
    /// metrics, yet the UI should see the newest small scan timestamp on every refresh.
    /// </summary>
    private ReportSummaryDto WithLastScans(ReportSummaryDto report)
        => _lastScans is null ? report : report with { LastScans = _lastScans.ReadAll() };

    private ReportSummaryDto Build(string period, DateTimeOffset now)
    {
        // A week is 10080 minutes and a day 1440. These minute counts cap and label the coverage
        // figure.
        var length = period == Week ? TimeSpan.FromDays(7) : TimeSpan.FromHours(24);
        var from = now - length;
        var periodMinutes = (long)length.TotalMinutes;
        // Truncated to whole days. The same value goes into every Hogs result, including the empty
        // ones.
        var hogsRetention = (int)MetricHistoryStore.ProcessRetention.TotalDays;
        var noHogs = new ReportHogsDto(0, hogsRetention, [], []);
        // If Open fails, the store's UnavailableReason is used as the message, or a fixed sentence
        // when that is null.
        if (!_store.Open())
            return Empty(period, from, now, periodMinutes, noHogs,
                _store.UnavailableReason ?? "The history database could not be opened.");
        try
        {
            var coverage = _store.ReadCoverage();
            // Each agent.monitored sum is counted as minutes monitored and clamped to the period.
            // For example, a day total of 1500 reports 1440 of 1440.
            var coveredMinutes = (long)_store.ReadHourAggregates("agent.monitored", from).Sum(row => row.Aggregate.Sum);
            // These four lists are read once and shared by the totals, Buckets and HourOfDay, so
            // all three describe the same rows.
            var cpu = _store.ReadHourAggregates("cpu.usage", from);
            var memory = _store.ReadHourAggregates("memory.used", from);
            var download = _store.ReadHourAggregates("net.download", from);
            var upload = _store.ReadHourAggregates("net.upload", from);
            return new ReportSummaryDto(
                Period: period,
                From: from,
                Until: now,
                HistoryAvailable: true,
                Message: null,
                Coverage: new ReportCoverageDto(coverage.FirstMonitoredAt, Math.Min(coveredMinutes, periodMinutes),
                    periodMinutes),
                Cpu: Metric(cpu, "percent"),
                Memory: Metric(memory, "percent"),
                Download: Metric(download, "mbps"),
                Upload: Metric(upload, "mbps"),
                Latency: LatencyMetric(_store.ReadHourAggregates("net.latency", from)),
                Buckets: Buckets(period, from, now, cpu, memory, download, upload),
                HourOfDay: period == Week ? HourOfDay(cpu, memory, download, upload) : [],
                Volumes: Volumes(_store.ReadHourAggregates("volume.free", from)),
                TempSize: Change(_store.ReadHourAggregates("temp.size", from), "megabytes"),
                Hogs: Hogs(_store.ReadProcessSlots(from)),
                Issues: _store.ReadIssueOccurrences(from).Select(o => new ReportIssueDto(
                    o.IssueId, o.Kind, o.Category, o.Severity, o.Params, o.StartedAt, o.EndedAt)).ToArray(),
                LastScans: []);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            // Only SQLite errors are turned into an empty report; any other exception propagates
            // to the caller of Get.
            return Empty(period, from, now, periodMinutes, noHogs, "The history could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// Coverage is zero of the full period with no first-monitored time, every metric is null, and
    /// the Hogs passed in are kept.
    /// </summary>
    private static ReportSummaryDto Empty(string period, DateTimeOffset from, DateTimeOffset now,
        long periodMinutes, ReportHogsDto hogs, string message)
        => new(
            Period: period,
            From: from,
            Until: now,
            HistoryAvailable: false,
            Message: message,
            Coverage: new ReportCoverageDto(null, 0, periodMinutes),
            Cpu: null, Memory: null, Download: null, Upload: null, Latency: null,
            Buckets: [],
            HourOfDay: [],
            Volumes: [],
            TempSize: null,
            Hogs: hogs,
            Issues: [],
            LastScans: []);

    private static ReportMetricDto? Metric(IReadOnlyList<HourAggregate> rows, string unit)
    {
        // The mean weights every sample equally rather than averaging hourly means. For example,
        // hours with count 60 and sum 600 and count 1 and sum 90 give 690 / 61 ≈ 11.3, not 50. A
        // zero total count returns null instead of dividing by zero.
        var count = rows.Sum(row => row.Aggregate.Count);
        if (count == 0) return null;
        // The peak is the largest hourly Max, dated to the start of the hour that held it.
        var peak = rows.MaxBy(row => row.Aggregate.Max)!;
        return new ReportMetricDto(
            Math.Round(rows.Sum(row => row.Aggregate.Sum) / count, 1),
            Math.Round(peak.Aggregate.Max, 1),
            DateTimeOffset.FromUnixTimeSeconds(peak.HourStartUnixSeconds),
            unit);
    }

    /// <summary>Latency's peak is the worst hourly mean round-trip.</summary>
    private static ReportMetricDto? LatencyMetric(IReadOnlyList<HourAggregate> rows)
    {
        var count = rows.Sum(row => row.Aggregate.Count);
        if (count == 0) return null;
        // The overall mean uses the same sample weighting as Metric, and the unit is always
        // milliseconds.
        var worst = rows.MaxBy(row => row.Aggregate.Mean)!;
        return new ReportMetricDto(
            Math.Round(rows.Sum(row => row.Aggregate.Sum) / count, 1),
            Math.Round(worst.Aggregate.Mean, 1),
            DateTimeOffset.FromUnixTimeSeconds(worst.HourStartUnixSeconds),
            "ms");
    }

    /// <summary>
    /// Day: the last 24 hours, one bucket per hour. Week: seven wall-clock days ending today, so a "Tuesday"
    /// bucket is a Tuesday.
    /// </summary>
    private IReadOnlyList<ReportBucketDto> Buckets(string period, DateTimeOffset from, DateTimeOffset now,
        IReadOnlyList<HourAggregate> cpu, IReadOnlyList<HourAggregate> memory,
        IReadOnlyList<HourAggregate> download, IReadOnlyList<HourAggregate> upload)
    {
        var starts = new List<DateTimeOffset>();
        if (period == Week)
        {
            // The week's days are local calendar days, so the first bucket starts at local
            // midnight six days ago. Rows between from and that midnight count toward the totals
            // but not toward any bucket.
            var today = TimeZoneInfo.ConvertTime(now, _timeZone).Date;
            for (var back = 6; back >= 0; back--)
            {
                var day = today.AddDays(-back);
                // Each start uses the offset the zone has on that date, so the starts stay at
                // local midnight even across a daylight-saving change.
                starts.Add(new DateTimeOffset(day, _timeZone.GetUtcOffset(day)));
            }
        }
        else
        {
            // This truncates from to its hour and adds one hour, then steps while start <= now.
            // For example, now 14:25 gives from at yesterday 14:25, and buckets from yesterday
            // 15:00 to today 14:00, which is 24 of them.
            for (var start = new DateTimeOffset(from.Year, from.Month, from.Day, from.Hour, 0, 0, from.Offset)
                     .AddHours(1); start <= now; start = start.AddHours(1))
                starts.Add(start);
        }
        return starts.Select((start, i) =>
        {
            // Hour buckets include the instant itself; widen the last so the current hour is complete.
            var end = i + 1 < starts.Count ? starts[i + 1] : now.AddSeconds(1);
            return new ReportBucketDto(start,
                Mean(cpu, start, end), Mean(memory, start, end), Mean(download, start, end), Mean(upload, start, end));
        }).ToArray();
    }

    /// <summary>Averages every sample that fell in each local hour of day, over the whole week.</summary>
    private IReadOnlyList<ReportHourOfDayDto> HourOfDay(IReadOnlyList<HourAggregate> cpu,
        IReadOnlyList<HourAggregate> memory, IReadOnlyList<HourAggregate> download, IReadOnlyList<HourAggregate> upload)
    {
        // Each row is placed by the local hour of its hour start, and the sums and counts are
        // pooled across all days of the week. An hour with no samples yields null.
        double? ByHour(IReadOnlyList<HourAggregate> rows, int hour)
        {
            long count = 0;
            double sum = 0;
            foreach (var row in rows)
            {
                var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(row.HourStartUnixSeconds), _timeZone);
                if (local.Hour != hour) continue;
                count += row.Aggregate.Count;
                sum += row.Aggregate.Sum;
            }
            return count > 0 ? Math.Round(sum / count, 1) : null;
        }
        // This always yields 24 entries for hours 0 through 23, whether or not they have data.
        return Enumerable.Range(0, 24).Select(hour =>
            new ReportHourOfDayDto(hour, ByHour(cpu, hour), ByHour(memory, hour), ByHour(download, hour), ByHour(upload, hour))).ToArray();
    }

    /// <summary>
    /// A row counts when its hour start lies in [start, end). Means are weighted by sample count
    /// and rounded to one decimal, and null is returned when no samples fall in the range.
    /// </summary>
    private static double? Mean(IReadOnlyList<HourAggregate> rows, DateTimeOffset start, DateTimeOffset end)
    {
        long count = 0;
        double sum = 0;
        foreach (var row in rows)
        {
            var when = DateTimeOffset.FromUnixTimeSeconds(row.HourStartUnixSeconds);
            if (when < start || when >= end) continue;
            count += row.Aggregate.Count;
            sum += row.Aggregate.Sum;
        }
        return count > 0 ? Math.Round(sum / count, 1) : null;
    }

    /// <summary>
    /// Rows are grouped by key, and rows with an empty key are dropped. Volumes are sorted by name,
    /// ignoring case.
    /// </summary>
    private static IReadOnlyList<ReportVolumeDto> Volumes(IReadOnlyList<HourAggregate> rows)
        => rows.GroupBy(row => row.Key).Where(group => group.Key.Length > 0).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // First and Last take the group's rows in the order the store returned them. The
                // delta is last minus first, so 120.4 then 118.0 gives -2.4.
                var first = group.First().Aggregate.Mean;
                var last = group.Last().Aggregate.Mean;
                return new ReportVolumeDto(group.Key, Math.Round(first, 1), Math.Round(last, 1), Math.Round(last - first, 1));
            }).ToArray();

    private static ReportChangeDto? Change(IReadOnlyList<HourAggregate> rows, string unit)
    {
        // No rows gives null. Otherwise the first and last rows of the whole list are compared,
        // whatever their keys.
        if (rows.Count == 0) return null;
        var first = rows[0].Aggregate.Mean;
        var last = rows[^1].Aggregate.Mean;
        return new ReportChangeDto(Math.Round(first, 1), Math.Round(last, 1), Math.Round(last - first, 1), unit);
    }

    /// <summary>
    /// Which programs ran "the most", measured two ways: CPU and memory averaged over every measurement slot
    /// of the period, plus the share of slots in which each program was the top one.
    /// </summary>
    private static ReportHogsDto Hogs(IReadOnlyList<ProcessSlot> samples)
    {
        // One slot is one distinct slot start time, and slotCount is the divisor for both the
        // averages and the top shares.
        var slots = samples.GroupBy(s => s.SlotStartUnixSeconds).ToArray();
        var slotCount = slots.Length;
        if (slotCount == 0)
        {
            return new ReportHogsDto(0, (int)MetricHistoryStore.ProcessRetention.TotalDays, [], []);
        }
        // Each slot names the single sample with the highest CPU, or the highest memory. The
        // dictionaries count how many slots each name topped.
        var topByCpu = slots.Select(slot => slot.MaxBy(s => s.CpuPercent)!.Name).GroupBy(name => name)
            .ToDictionary(g => g.Key, g => g.Count());
        var topByMemory = slots.Select(slot => slot.MaxBy(s => s.MemoryMb)!.Name).GroupBy(name => name)
            .ToDictionary(g => g.Key, g => g.Count());
        // Samples are grouped by name, so two same-named processes in one slot are added together.
        // CpuOverPeriod and MemoryOverPeriod divide by all slots, treating absent slots as zero:
        // 10 slots with 50% in two gives 10%. AverageMemory averages only the samples where the
        // program appeared.
        var programs = samples.GroupBy(s => s.Name).Select(g => new ProgramLoad(
            g.Key,
            CpuOverPeriod: g.Sum(s => s.CpuPercent) / slotCount,
            MemoryOverPeriod: g.Sum(s => s.MemoryMb) / slotCount,
            PeakCpu: g.Max(s => s.CpuPercent),
            AverageMemory: g.Average(s => s.MemoryMb),
            PeakMemory: g.Max(s => s.PeakMemoryMb))).ToArray();
        // TopShare is slots topped divided by slotCount, rounded to three decimals, so 3 of 10
        // gives 0.3. A program that never topped a slot gets 0.
        ReportHogDto Row(ProgramLoad p, Dictionary<string, int> top) => new(
            Name: p.Name,
            AverageCpuPercent: Math.Round(p.CpuOverPeriod, 1),
            PeakCpuPercent: Math.Round(p.PeakCpu, 1),
            AverageMemoryMb: Math.Round(p.AverageMemory, 0),
            PeakMemoryMb: Math.Round(p.PeakMemory, 0),
            TopShare: Math.Round(
                (top.TryGetValue(p.Name, out var n) ? n : 0) / (double)slotCount, 3));
        // Both lists rank by the period-wide figures and keep at most TopPrograms. The memory row
        // shows AverageMemoryMb, which can differ from the figure used for ranking.
        return new ReportHogsDto(slotCount, (int)MetricHistoryStore.ProcessRetention.TotalDays,
            ByCpu: programs.OrderByDescending(p => p.CpuOverPeriod).Take(TopPrograms)
                .Select(p => Row(p, topByCpu)).ToArray(),
            ByMemory: programs.OrderByDescending(p => p.MemoryOverPeriod).Take(TopPrograms)
                .Select(p => Row(p, topByMemory)).ToArray());
    }

    private sealed record ProgramLoad(
        string Name,
        double CpuOverPeriod,
        double MemoryOverPeriod,
        double PeakCpu,
        double AverageMemory,
        double PeakMemory);
}
