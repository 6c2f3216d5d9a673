using MelteNo.Core.Models;
using Microsoft.Extensions.Hosting;

namespace MelteNo.Core.Services;

// The recorder for the metric history. Once a minute it drains the completed
// minutes from the aggregator, runs the detection rules on them, writes them
// to the store, prunes the store and keeps the monitoring count. It runs on a
// System.Threading.Timer that fires just after each minute boundary.
// StopAsync writes the minutes that completed before the service stopped.
public sealed class MetricHistoryRecorderService : IHostedService, IDisposable
{
    private const long ProcessSlotSeconds = 300;
    private readonly MetricMinuteAggregator _aggregator;
    private readonly MetricHistoryStore _store;
    private readonly TimeProvider _timeProvider;
    private readonly Func<IReadOnlyList<(string Name, double Free)>> _readVolumes;
    private readonly Func<long> _readTempBytes;
    private readonly Func<IReadOnlyList<ProcessSummary>>? _readProcesses;
    private readonly MetricBaselines _baselines;
    private readonly AnomalyDetector _detector;
    private readonly TrendDetector _trends;
    private readonly object _anomalyGate = new();
    private readonly object _coverageGate = new();
    private Timer? _timer;
    private int _stopped;
    private int _ticking;
    private bool _opened;
    private DateTimeOffset _lastOpenAttempt;
    private long _monitoredMinutes;
    private DateTimeOffset? _firstMonitoredAt;
    private DateTimeOffset _lastPrune;
    private DateTimeOffset _lastVacuum;
    private DateTimeOffset? _lastTempSample;
    private string? _lastError;
    private DateTimeOffset? _lastBaselineSave;
    volatile IReadOnlyDictionary<string, UsualLevel> _usual = new Dictionary<string, UsualLevel>();
    private long _lastTrendHour = -1;
    // The open intervals and the ones closed within RecentAnomalies, kept in
    // memory so a poll does not read the database.
    private readonly Dictionary<string, AnomalyRecord> _recentAnomalies = new();

    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan PruneInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan VacuumInterval = TimeSpan.FromDays(1);
    private static readonly TimeSpan TempInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan ReopenInterval = TimeSpan.FromMinutes(10);
    private long _lastProcessSlot = -1;
    // How long a closed interval stays where the operator can see it.
    public static readonly TimeSpan RecentAnomalies = TimeSpan.FromDays(7);
    // Baselines are saved to SQLite at least this often with a write, and when
    // the service stops.
    internal static readonly TimeSpan BaselineSaveInterval = TimeSpan.FromMinutes(15);

    // The series whose usual level is reported.
    static readonly MetricSeries[] ChartedSeries = [MetricSeries.Cpu, MetricSeries.Memory];

    // How far back a probable leak's growth is measured.
    internal static readonly TimeSpan GrowthLookback = TimeSpan.FromMinutes(30);
    // Growth below this is noise: no process named.
    internal const double MinimumGrowthMb = 100;

    // The changes not yet saved to SQLite: the next successful write carries
    // them.
    readonly Dictionary<string, AnomalyRecord> _unsavedAnomalies = new();
    readonly HashSet<MetricSeries> _unsavedResets = [];
    readonly Dictionary<BaselineKey, BaselineStats> _unsavedBuckets = new();

    public MetricHistoryRecorderService(MetricMinuteAggregator aggregator, MetricHistoryStore store,
        TimeProvider? timeProvider = null, Func<IReadOnlyList<(string Name, double Free)>>? readVolumes = null,
        Func<long>? readTempBytes = null, Func<IReadOnlyList<ProcessSummary>>? readProcesses = null,
        MetricBaselines? baselines = null, AnomalyDetectionOptions? detection = null,
        TrendDetectionOptions? trends = null)
    {
        _baselines = baselines ?? new MetricBaselines();
        _detector = new AnomalyDetector(_baselines, detection);
        _trends = new TrendDetector(trends);
        _aggregator = aggregator;
        _store = store;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _readVolumes = readVolumes ?? (static () => []);
        _readTempBytes = readTempBytes!;
        _readProcesses = readProcesses;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Opening the store can block on a locked file; Task.Run, never
        // cancelled, keeps that off the host's startup, and a throw is only
        // reported.
        _ = Task.Run(() =>
        {
            try { OpenStore(); }
            catch (Exception ex) { ReportOnce(ex); }

            // Ticks land just after each minute boundary, so the minute that
            // just ended is complete when it is drained.
            var now = _timeProvider.GetUtcNow();
            // Waits out the rest of the current minute plus two seconds. At 12:00:45 that is 15 +
            // 2 = 17 s, so the first tick lands at 12:01:02, and every minute after.
            var toNextMinute = TimeSpan.FromSeconds(60 - now.Second) + TimeSpan.FromSeconds(2);
            var timer = new Timer(_ => Tick(), null, toNextMinute, TickInterval);
            Interlocked.Exchange(ref _timer, timer);
            // A stop or dispose that came while the store was opening found no timer to halt.
            if (Volatile.Read(ref _stopped) == 1) timer.Dispose();
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Interlocked.Exchange(ref _stopped, 1);
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);

        // A tick still running is waited for, up to five seconds, so the drain
        // never hands completed minutes to two writers; then the last
        // completed minutes and the baselines are written.
        var deadline = Environment.TickCount64 + 5000;
        // Taking _ticking here, and not only waiting for it to clear, also keeps a tick that fires
        // late from draining at the same time as the final write below.
        while (Interlocked.CompareExchange(ref _ticking, 1, 0) != 0)
        {
            // After five seconds it gives up without writing. The completed minutes stay in the
            // aggregator, and the unsaved baselines are not written.
            if (Environment.TickCount64 > deadline) return Task.CompletedTask;
            Thread.Sleep(20);
        }
        try { TryWriteTick(_aggregator.DrainCompleted(), [], saveBaselines: true); }
        finally { Interlocked.Exchange(ref _ticking, 0); }

        return Task.CompletedTask;
    }

    // The count and earliest minute of the monitored minutes the store keeps;
    // read from the store on open and after each prune, AddCoverage keeps it
    // current.
    public MonitoringCoverage GetCoverage()
    {
        lock (_coverageGate) return new MonitoringCoverage(_monitoredMinutes, _firstMonitoredAt);
    }

    public bool IsAvailable => _store.IsAvailable;
    public string? SeededProfile { get; private set; }
    public string? UnavailableReason => _store.UnavailableReason;

    // Opens the store once and loads what it holds: the coverage, the seeded
    // flag, the baselines and the recent anomalies.
    internal void OpenStore()
    {
        // _opened is set before the open is tried, so a failed open is not repeated on every call.
        // Tick clears it when it retries.
        if (_opened) return;

        _opened = true;
        _lastOpenAttempt = _timeProvider.GetUtcNow();
        if (!_store.Open())
        {
            Console.Error.WriteLine($"Metric history is off: {_store.UnavailableReason}");
            return;
        }
        var setAside = _store.SetAsideReason;
        if (setAside is not null) Console.Error.WriteLine($"Metric history: {setAside}");

        var now = _timeProvider.GetUtcNow();
        _lastPrune = now;
        _lastVacuum = now;
        _store.Prune(now);
        RefreshCoverage();
        SeededProfile = _store.ReadMeta("seeded");
        // A seeded store marks what the detectors raise as synthetic.
        _detector.Synthetic = SeededProfile is not null;
        _trends.Synthetic = SeededProfile is not null;
        LoadBaselines();
        LoadAnomalies(now);
        RefreshUsual(now);
    }

    // What is normal for each charted metric right now, one entry per series
    // that has a rule and a baseline for this minute.
    public IReadOnlyDictionary<string, UsualLevel> GetUsual() => _usual;

    void RefreshUsual(DateTimeOffset now)
    {
        var minuteStart = MetricMinuteAggregator.MinuteStart(now);
        var usual = new Dictionary<string, UsualLevel>();
        foreach (var series in ChartedSeries)
        {
            var rule = AnomalyRules.For(series.Metric);
            if (rule is null) continue;
            if (_baselines.Read(series, minuteStart) is not { } reading) continue;
            usual[series.Metric] = new UsualLevel(Math.Round(reading.Stats.Mean, 1),
                Math.Round(_detector.LineFor(reading, rule), 1), reading.Tier);
        }
        // The dictionary is built whole and then swapped in through the volatile field, so
        // GetUsual never sees one that is half filled.
        _usual = usual;
    }
    // The operator's view: every open interval, and every one that was last
    // seen within RecentAnomalies; open ones first, then newest first.
    public IReadOnlyList<AnomalyRecord> GetAnomalies()
    {
        var cutoff = _timeProvider.GetUtcNow() - RecentAnomalies;
        lock (_anomalyGate)
            return _recentAnomalies.Values
                .Where(a => a.Status == AnomalyStatus.Active || a.LastSeenAt >= cutoff)
                .OrderBy(a => a.Status != AnomalyStatus.Active)
                .ThenByDescending(a => a.StartedAt)
                .ToList();
    }

    // At startup: the detector gets back the recent intervals, closes the ones
    // that have gone stale, the trend detector restores from the stored ones,
    // and whatever changed is written back; the recent map holds both.
    void LoadAnomalies(DateTimeOffset now)
    {
        // Fifteen days are read so the trend detector can restore from a longer history. The
        // detector itself gets only the open intervals and those seen within RecentAnomalies.
        var stored = _store.ReadAnomalies(now - TimeSpan.FromDays(15));
        var recentFrom = now - RecentAnomalies;
        var recent = stored.Where(a => a.Status == AnomalyStatus.Active || a.LastSeenAt >= recentFrom).ToList();

        _detector.Restore(recent);
        var resolved = _detector.ResolveStale(now);
        var changed = resolved.Concat(_trends.Restore(stored, now)).ToList();
        _store.WriteAnomalies(changed);
        // The recent list goes in first, so a record that was closed at startup replaces its older
        // open copy.
        Remember(recent);
        Remember(changed);
    }

    // Drops the closed intervals the window has passed; the open ones leave only
    // by closing. Run with the prune.
    void ForgetOldAnomalies(DateTimeOffset now)
    {
        var cutoff = now - RecentAnomalies;
        lock (_anomalyGate)
            foreach (var id in _recentAnomalies.Values
                         .Where(a => a.Status == AnomalyStatus.Resolved && a.LastSeenAt < cutoff)
                         .Select(a => a.Id).ToList())
                _recentAnomalies.Remove(id);
    }

    // An open, or a close, as each change happens: the record it replaced
    // (null for a new one) and the new record. Raised on the tick thread,
    // after the batch has been written.
    public event Action<AnomalyRecord?, AnomalyRecord>? AnomalyChanged;

    // The map takes the changed records, and the subscribers get each record
    // with the one it replaced.
    void Announce(IReadOnlyList<AnomalyRecord> changed)
    {
        var before = new List<AnomalyRecord?>(changed.Count);
        lock (_anomalyGate)
            before.AddRange(changed.Select(c => _recentAnomalies.GetValueOrDefault(c.Id)));
        Remember(changed);
        for (var i = 0; i < changed.Count; i++) AnomalyChanged?.Invoke(before[i], changed[i]);
    }

    void Remember(IReadOnlyList<AnomalyRecord> records)
    {
        lock (_anomalyGate)
            foreach (var record in records) _recentAnomalies[record.Id] = record;
    }
    // The stored buckets are loaded as they are. A store without any has them
    // learned from its stored minutes of the series that have a rule, and
    // saved.
    void LoadBaselines()
    {
        var buckets = _store.ReadBaselines();
        foreach (var (key, stats) in buckets)
            _baselines.Load(key, stats);
        // The buckets are learned from history only when the store held none. A store that has
        // some is never re-learned here.
        if (buckets.Count == 0)
        {
            _store.ForEachMinute(series => AnomalyRules.For(series.Metric) is not null,
                minute =>
                {
                    // Minutes with no readings are skipped, so an empty aggregate's mean never
                    // reaches the baselines.
                    if (minute.Aggregate.Count > 0)
                        _baselines.Update(minute.Series, minute.MinuteStartUnixSeconds, minute.Aggregate.Mean);
                });
            _store.WriteBaselines(_baselines.TakeDirty());
        }
    }

    // One minute's work: the monitoring sample, the free space and the temp
    // size recorded, the completed minutes drained, checked and written. On
    // each new hour the trends are evaluated; every five minutes the
    // processes are sampled; hourly the store is pruned, daily vacuumed.
    // Serialised against StopAsync's final write: the drain must never hand
    // completed minutes to two writers.
    internal void Tick()
    {
        // A tick that lands while another tick, or StopAsync's final write, holds the flag is
        // skipped rather than queued.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            if (!_store.IsAvailable)
            {
                // Completed minutes still come off the aggregator with nowhere
                // to go, so they do not pile up in memory.
                _aggregator.DrainCompleted();
                // A store that failed to open is retried ten minutes on rather
                // than never.
                if (_timeProvider.GetUtcNow() - _lastOpenAttempt < ReopenInterval) return;
                // OpenStore returns early once _opened is set, so the flag is cleared to let it
                // run again.
                _opened = false;
                OpenStore();
                if (!_store.IsAvailable) return;
            }
            // The monitoring count rides the drain like any other metric.
            _aggregator.Record(MetricSeries.MonitoredMinute, 1);
            foreach (var (name, free) in SafeReadVolumes())
                _aggregator.Record(MetricSeries.FreeSpaceOf(name), free);
            var readAt = _timeProvider.GetUtcNow();
            // The temp size is read at most once an hour.
            if (_readTempBytes is not null
                && (_lastTempSample is null || readAt - _lastTempSample >= TempInterval))
            {
                _lastTempSample = readAt;
                // Bytes are stored as megabytes: 2,500,000,000 bytes is recorded as 2500.
                try { _aggregator.Record(MetricSeries.Temp, _readTempBytes() / 1e6); }
                catch { /* a failed read records nothing */ }
            }

            var minutes = _aggregator.DrainCompleted();
            var changed = _detector.Process(minutes, Attribute);
            // Coverage counts only minutes that were committed. If it counted failed writes, the
            // count would drift away from the store, though the next prune's RefreshCoverage
            // brings it back in line.
            if (TryWriteTick(minutes, changed)) AddCoverage(minutes);
            // Subscribers are told even when the write failed. The changed records then wait in
            // _unsavedAnomalies for the next write.
            Announce(changed);
            RefreshUsual(readAt);

            var now = readAt.ToUnixTimeSeconds();
            var hour = MetricMinuteAggregator.HourStart(now);
            // _lastTrendHour starts at -1, so the first tick after startup always runs a sweep.
            // After that a sweep runs only once the hour changes.
            if (hour != _lastTrendHour)
            {
                _lastTrendHour = hour;
                EvaluateTrends(readAt);
            }

            // One process snapshot per five-minute slot.
            var slot = now - now % ProcessSlotSeconds;
            if (_readProcesses is not null && slot != _lastProcessSlot)
            {
                // The slot is marked before the read, so a failed or throwing read is not retried
                // in the same slot.
                _lastProcessSlot = slot;
                IReadOnlyList<ProcessSummary>? processes = null;
                try { processes = _readProcesses(); }
                catch { /* a failed read is a gap in this slot's processes */ }
                if (processes is not null) _store.WriteProcessSamples(slot, ToProcessSamples(processes));
            }

            // _lastPrune and _lastVacuum are set in OpenStore, so both first run an interval after
            // the store opened.
            if (readAt - _lastPrune >= PruneInterval)
            {
                _lastPrune = readAt;
                _store.Prune(readAt);
                RefreshCoverage();
                // Closed intervals leave the in-memory map on the same hourly schedule as the
                // prune, not as soon as they pass the window.
                ForgetOldAnomalies(readAt);
                _store.ReleaseMemory();
            }
            if (readAt - _lastVacuum >= VacuumInterval)
            {
                _lastVacuum = readAt;
                _store.IncrementalVacuum();
            }
        }
        catch (Exception ex) { ReportOnce(ex); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    // The minutes, the anomalies that changed, and the baseline changes: one
    // write; a failure is only reported and the unsaved changes go with the
    // next write. Baselines are taken when a reset is pending, changes are
    // still unsaved, the save interval has passed, or the caller asks.
    // Returns whether it committed, for the coverage count.
    bool TryWriteTick(IReadOnlyList<MetricMinute> minutes, IReadOnlyList<AnomalyRecord> changed, bool saveBaselines = false)
    {
        foreach (var record in changed) _unsavedAnomalies[record.Id] = record;
        var now = _timeProvider.GetUtcNow();
        // A reset that is pending, or taken but not yet committed, forces a save. So does any
        // bucket left over from a failed write, so those changes are not held back until the
        // interval passes. A null _lastBaselineSave makes the first write after startup save the
        // baselines.
        saveBaselines |= _baselines.HasPendingReset || _unsavedResets.Count > 0 || _unsavedBuckets.Count > 0
                      || _lastBaselineSave is null || now - _lastBaselineSave >= BaselineSaveInterval;
        if (saveBaselines) TakeBaselineChanges();
        try
        {
            // The write sends every unsaved anomaly, reset and bucket, so a batch that failed
            // earlier is carried by this one. The maps are cleared only after WriteTick returns. A
            // throw leaves them in place for the next try.
            _store.WriteTick(minutes, [.. _unsavedAnomalies.Values], [.. _unsavedResets], [.. _unsavedBuckets.Select(b => (b.Key, b.Value))]);
            _unsavedAnomalies.Clear();
            _unsavedResets.Clear();
            _unsavedBuckets.Clear();
            // The save clock moves only when the baselines actually went out, so a failed save is
            // retried on the next tick.
            if (saveBaselines) _lastBaselineSave = now;
            return true;
        }
        catch (Exception ex) { ReportOnce(ex); return false; }
    }

    // The series that were reset, with their unsaved buckets dropped, and the
    // buckets that changed.
    void TakeBaselineChanges()
    {
        foreach (var series in _baselines.TakeReset())
        {
            _unsavedResets.Add(series);
            // Buckets gathered before a reset belong to the old learning. Dropping them stops a
            // later write from putting them back after the reset is applied.
            foreach (var key in _unsavedBuckets.Keys.Where(k => k.Series == series).ToList())
                _unsavedBuckets.Remove(key);
        }
        // This runs after the resets, so buckets learned after a reset still go out with it.
        foreach (var (key, stats) in _baselines.TakeDirty()) _unsavedBuckets[key] = stats;
    }

    // Each written minute of the monitoring series adds one to the count.
    void AddCoverage(IReadOnlyList<MetricMinute> minutes)
    {
        lock (_coverageGate)
            foreach (var minute in minutes)
                if (minute.Series.Metric == "agent.monitored")
                {
                    _monitoredMinutes++;
                    var start = DateTimeOffset.FromUnixTimeSeconds(minute.MinuteStartUnixSeconds);
                    if (_firstMonitoredAt is null || start < _firstMonitoredAt) _firstMonitoredAt = start;
                }
    }

    void RefreshCoverage()
    {
        var coverage = _store.ReadCoverage();
        lock (_coverageGate)
        {
            _monitoredMinutes = coverage.MonitoredMinutes;
            _firstMonitoredAt = coverage.FirstMonitoredAt;
        }
    }

    // The hourly trend sweep: the hour means of the temp size and free space,
    // and the process memory over the leak window, evaluated; whatever changed
    // is written and announced like any other batch.
    void EvaluateTrends(DateTimeOffset now)
    {
        try
        {
            var from = now - TimeSpan.FromDays(15);
            var changed = _trends.Evaluate(now,
                _store.ReadHourMeans("temp.size", from),
                _store.ReadHourMeans("volume.free", from),
                _store.ReadProcessMemory(now - _trends.LeakWindow),
                _store.ReadProcessMemory);
            // Trend changes go out through the same write path, so they also carry any unsaved
            // baselines and earlier failed batches.
            TryWriteTick([], changed);
            Announce(changed);
            _store.ReleaseMemory();
        }
        catch (Exception ex) { ReportOnce(ex); }
    }

    // The process an anomaly is credited to: the top CPU process, or for
    // memory the one that grew most; null where there is nothing to say.
    // Every failure is a null, so the detector's fallback text stands.
    string? Attribute(AnomalyAttribution attribution)
    {
        if (attribution == AnomalyAttribution.None || _readProcesses is null) return null;
        try
        {
            var processes = _readProcesses();
            if (processes.Count == 0) return null;

            if (attribution == AnomalyAttribution.TopCpuProcess)
                return processes.MaxBy(p => p.AverageCpuPercent)!.Name;

            // Growth is measured against the process samples in the store.
            var now = _timeProvider.GetUtcNow();
            return MemoryAttribution(processes,
                _store.ReadProcessMemory(now - GrowthLookback - TimeSpan.FromMinutes(15)), now);
        }
        catch { return null; }
    }

    // The memory attribution's growth test: the largest growth since each
    // process's latest reading at or before the lookback's start, or nothing
    // when that growth is below MinimumGrowthMb. With no such reading it falls
    // back to the process with the highest peak.
    internal static string? MemoryAttribution(IReadOnlyList<ProcessSummary> current,
        IReadOnlyList<ProcessPoint> recent, DateTimeOffset now)
    {
        if (current.Count == 0) return null;

        // The lookback starts 30 minutes back. The readings come from 45 minutes back, so a
        // reading from just before the window's start can still be found.
        var windowStart = (now - GrowthLookback).ToUnixTimeSeconds();
        var before = new Dictionary<string, ProcessPoint>(StringComparer.Ordinal);
        foreach (var point in recent)
            if (point.Ts <= windowStart
                && (!before.TryGetValue(point.Name, out var earlier) || point.Ts > earlier.Ts))
                before[point.Name] = point;
        // With no earlier readings, growth cannot be measured, so the highest peak is named and
        // the MinimumGrowthMb test does not apply.
        if (before.Count == 0)
            return current.MaxBy(p => p.PeakMemoryBytes)!.Name;

        var (name, growthMb) = current
            .Select(p => (Name: p.Name, GrowthMb: p.AverageMemoryBytes / 1e6
                - (before.TryGetValue(p.Name, out var m) ? m.MemoryMb : 0d)))
            .MaxBy(g => g.GrowthMb);
        // With 1,180 MB now against 1,050 MB before, the growth is 130 MB, which meets the 100 MB
        // floor, so that process is named.
        return growthMb >= MinimumGrowthMb ? name : null;
    }

    // The snapshot shaped for the store: megabytes rounded to one decimal, and
    // the processes without memory left out.
    internal static IReadOnlyList<ProcessSample> ToProcessSamples(IReadOnlyList<ProcessSummary> processes)
    {
        var samples = new List<ProcessSample>(processes.Count);
        foreach (var p in processes)
            if (p.AverageMemoryBytes > 0)
                samples.Add(new ProcessSample(p.Name, Math.Round(p.AverageCpuPercent, 1),
                    Math.Round(p.AverageMemoryBytes / 1e6, 1), Math.Round(p.PeakMemoryBytes / 1e6, 1)));
        return samples;
    }

    IReadOnlyList<(string Name, double Free)> SafeReadVolumes()
    {
        try { return _readVolumes(); }
        catch { return []; }
    }

    // The log keeps one line per distinct failure.
    void ReportOnce(Exception ex)
    {
        // Only a change of message is logged. A failure that keeps repeating shows once, and it
        // shows again if a different error comes in between.
        if (_lastError == ex.Message) return;
        _lastError = ex.Message;
        Console.Error.WriteLine($"Metric history write failed: {ex.Message}");
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref _stopped, 1);
        _timer?.Dispose();
    }
}
