using System.Text.Json;

namespace MelteNo.Core.Services;

/// <summary>
/// Runs a committed <see cref="HistoryProfile"/> into the Agent's metric history as though the
/// agent had recorded it: <see cref="MetricMinute"/>s through <see cref="MetricHistoryStore.Write"/>,
/// then the baselines through <see cref="MetricHistoryStore.WriteBaselines"/>, the profile's
/// anomalies through <see cref="MetricHistoryStore.WriteAnomalies"/>, and a marker that the
/// history was seeded.
///
/// Exit codes follow BSD sysexits:
/// • 0 = seeded
/// • 65 (EX_DATAERR) = profile is bad
/// • 66 (EX_NOINPUT) = cannot read the profile
/// • 73 (EX_CANTCREAT) = cannot make the history file
/// </summary>
public static class HistorySeeder
{
    /// <summary>
    /// The presence of this meta key is what marks a history as seeded and lets a later run replace
    /// it without --force.
    /// </summary>
    public const string SeededMetaKey = "seeded";
    public const int ExitOk = 0;
    public const int ExitDataError = 65;
    public const int ExitNoInput = 66;
    public const int ExitCannotCreate = 73;

    public static int Run(
        string profilePath, bool force,
        string? historyPath = null,
        TextWriter? log = null, DateTimeOffset? now = null, TimeZoneInfo? timeZone = null)
    {
        log ??= Console.Out;
        historyPath ??= MetricHistoryStore.DefaultPath;
        var end = now ?? DateTimeOffset.UtcNow;

        HistoryProfile profile;
        IReadOnlyList<AnomalyRecord> anomalies;
        try
        {
            // Profile read errors map to distinct exit codes; anything other than the caught types
            // propagates.
            profile = HistoryProfile.Load(profilePath);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            log.WriteLine($"No profile at {profilePath}.");
            return ExitNoInput;
        }
        catch (Exception e) when (e is JsonException or InvalidDataException)
        {
            log.WriteLine($"{profilePath} is not a valid history profile: {e.Message}");
            return ExitDataError;
        }
        try
        {
            // Anomalies are resolved before the history file is touched, so a bad profile leaves
            // existing history in place.
            anomalies = HistoryGenerator.Anomalies(profile, end);
        }
        catch (InvalidDataException e)
        {
            log.WriteLine($"{profilePath} is not a valid history profile: {e.Message}");
            return ExitDataError;
        }

        if (File.Exists(historyPath))
        {
            // A file that cannot be opened reads as real history here, so it too needs --force.
            var prior = ReadSeeded(historyPath);
            if (prior is null && !force)
            {
                log.WriteLine(
                    $"{historyPath} holds real history recorded on this PC. Seeding replaces it; run again with --force to do that (the current file is kept as metrics.db.before-seed.bak).");
                return ExitCannotCreate;
            }
            // Even a seeded file is moved aside rather than overwritten, so the new store starts
            // empty.
            if (!TrySetAside(historyPath, log))
                return ExitCannotCreate;
        }

        using var store = new MetricHistoryStore(historyPath);
        if (!store.Open())
        {
            log.WriteLine($"The history could not be created: {store.UnavailableReason}");
            return ExitCannotCreate;
        }
        var minutes = HistoryGenerator.Generate(profile, end, timeZone);
        // One day of simulated minutes per Write.
        foreach (var day in minutes.GroupBy(m => m.MinuteStartUnixSeconds / 86_400))
            store.Write(day.ToList());

        // The baselines the detector judges by, built from the minutes of the judged series.
        var baselines = new MetricBaselines(timeZone);
        // Only series with a line rule feed baselines; trend series are stored but not baselined
        // here.
        foreach (var minute in minutes.Where(m => AnomalyRules.For(m.Series.Metric) is not null))
            baselines.Update(minute.Series, minute.MinuteStartUnixSeconds, minute.Aggregate.Mean);
        // All baselines were built in this run, so taking the dirty set writes every one.
        store.WriteBaselines(baselines.TakeDirty());
        store.WriteAnomalies(anomalies);
        store.WriteMeta(SeededMetaKey, profile.Name);
        // Prune runs against the seed's end, so a profile spanning more days than retention loses
        // its oldest minutes.
        store.Prune(end);
        store.IncrementalVacuum();

        log.WriteLine($"Seeded \"{profile.Name}\": {profile.Days} days, {minutes.Count} minute values, ending {end.ToLocalTime():yyyy-MM-dd HH:mm}.");
        if (anomalies.Count > 0)
        {
            var open = anomalies.Count(a => a.Status == AnomalyStatus.Active);
            log.WriteLine($"Anomalies in the log: {anomalies.Count} ({open} open; start the agent within 30 minutes or they end as stopped_monitoring).");
        }

        // The lines as the detector will judge this PC, so the log shows what was just
        // created rather than the author's opinion of it.
        log.WriteLine("Lines for the current hour (a 5-minute average above the line for 10 minutes opens an anomaly):");
        var detector = new AnomalyDetector(baselines, null);
        var currentMinute = MetricMinuteAggregator.MinuteStart(end);
        foreach (var series in profile.Series)
        {
            var metric = new MetricSeries(series.Metric, series.Key ?? string.Empty, series.Unit);
            var label = string.IsNullOrEmpty(metric.Key) ? metric.Metric : $"{metric.Metric} ({metric.Key})";
            var rule = AnomalyRules.For(metric.Metric);
            if (rule is null)
            {
                log.WriteLine($"  {label}: judged hourly as a trend, not by a line");
                continue;
            }
            // Read at the end minute picks whichever tier has matured for that hour, so short
            // profiles can leave a series unjudged.
            if (baselines.Read(metric, currentMinute) is not { } baseline)
            {
                log.WriteLine($"  {label}: not judged yet (no tier has matured for this hour)");
                continue;
            }
            log.WriteLine($"  {label}: expected {baseline.Stats.Mean:0.0} {metric.Unit}, opens above {detector.LineFor(baseline, rule):0.0} " +
                          $"({TierName(baseline.Tier)} tier, sigma {baseline.Stats.StandardDeviation:0.0})");
        }
        return ExitOk;
    }

    private static string TierName(BaselineTier tier) => tier switch
    {
        BaselineTier.AllHours => "all-hours",
        BaselineTier.HourOfDay => "hour-of-day",
        BaselineTier.DayTypeHour => "weekday/weekend hour",
        _ => "hour-of-week",
    };

    /// <summary>
    /// The announcement left by a previous seed, or null when there is none (real history) or
    /// the file does not open, which <see cref="TrySetAside"/> then handles under --force.
    /// </summary>
    private static string? ReadSeeded(string historyPath)
    {
        try
        {
            using var store = new MetricHistoryStore(historyPath);
            return store.Open() ? store.ReadMeta(SeededMetaKey) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Moves the current history and its WAL/SHM files to a backup path before a forced
    /// seed writes fresh ones.
    /// </summary>
    private static bool TrySetAside(string historyPath, TextWriter log)
    {
        // Any earlier backup, with its WAL and SHM, is deleted first, so only the latest pre-seed
        // file is kept.
        var backup = historyPath + ".before-seed.bak";
        try
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(backup + suffix))
                    File.Delete(backup + suffix);
            // The main file and its WAL and SHM move together; moving only some would leave a
            // mismatched database.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
                if (File.Exists(historyPath + suffix))
                    File.Move(historyPath + suffix, backup + suffix);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.WriteLine($"The current history could not be moved aside ({e.Message}). Quit 365 IT Guard first; its agent holds the file open.");
            return false;
        }
    }
}
