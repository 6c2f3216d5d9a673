namespace MelteNo.Core.Services;

using System.Diagnostics;
using MelteNo.Core.Models;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Rolling-window, diff-based sampler for the dashboard Process History panel.
/// <para>
/// Each tick reads every process once (<see cref="SystemProcessLists.ForThisPlatform"/>) and,
/// against the previous tick, derives a per-process CPU% from the difference of
/// <c>TotalProcessorTime</c> over the elapsed wall time (normalized by logical core count);
/// memory is the raw working set at the tick. The first tick has no baseline, so CPU is 0.
/// </para>
/// <para>
/// Name-level mode (<see cref="GetSummary"/>) collapses into peak-and-average across the retained
/// window. History mode (<see cref="GetHistory"/>) rolls every process up by executable name per
/// tick, keeps the top-N by peak CPU and peak memory, and returns per-tick CPU and memory series
/// plus the distinct pids seen per name. The CPU baseline is keyed by pid and start time, so a
/// recycled pid starts without one (see <see cref="ProcessHistoryKey"/>).
/// </para>
/// </summary>
public sealed class ProcessHistorySamplerService : IHostedService, IDisposable
{
    public const int DefaultSampleWindow = 40;
    public const int DefaultTopN = 10;

    private static readonly TimeSpan DefaultCadence = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Clamped to 1 so the per-core CPU divisor is never zero.
    /// </summary>
    private readonly int _coreCount = Math.Max(1, Environment.ProcessorCount);
    private readonly int _sampleWindow;
    private readonly int _topN;
    private readonly TimeSpan _cadence;
    private readonly TimeProvider _timeProvider;
    private readonly Func<IReadOnlyList<RawProcessSample>> _reader;
    private readonly ISystemProcessList _processList;
    private readonly object _gate = new();
    private readonly Queue<Tick> _window = new();
    private Dictionary<ProcessHistoryKey, TimeSpan> _prevCpuTimes = new();
    private DateTimeOffset _prevSampledAt;
    private bool _hasBaseline;
    private Timer? _timer;
    private int _sampling;

    /// <param name="reader">Snapshot source. Default reads every process once via
    /// <see cref="DefaultReader"/>; tests inject a deterministic list.</param>
    /// <param name="processList">The platform process-list reader. <see cref="DefaultReader"/> goes
    /// through this seam so the test suite can exercise the Windows wiring on a Linux CI runner.
    /// Defaults to <see cref="SystemProcessLists.ForThisPlatform"/>; ignored when the caller injects
    /// its own <paramref name="reader"/>.</param>
    public ProcessHistorySamplerService(
        Func<IReadOnlyList<RawProcessSample>>? reader = null,
        TimeProvider? timeProvider = null,
        int sampleWindow = DefaultSampleWindow,
        int topN = DefaultTopN,
        TimeSpan? cadence = null,
        ISystemProcessList? processList = null)
    {
        _processList = processList ?? SystemProcessLists.ForThisPlatform();
        _reader = reader ?? DefaultReader;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // At least one tick is always retained and at least one name ranked.
        _sampleWindow = Math.Max(1, sampleWindow);
        _topN = Math.Max(1, topN);
        _cadence = cadence ?? DefaultCadence;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A due time of zero takes the first sample immediately; that pass only sets the baseline.
        _timer = new Timer(_ => SampleOnce(), null, TimeSpan.Zero, _cadence);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping pauses the timer without disposing it; Dispose releases it.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    /// <summary>One sampling pass; a pass still in flight skips the overlapping tick rather
    /// than running process reads in parallel.</summary>
    internal void SampleOnce()
    {
        // A second timer callback that arrives while a pass is still running returns at once, so
        // overlapping ticks are dropped rather than queued, and the baseline fields are only ever
        // written by one pass at a time.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try { Ingest(_reader()); }
        catch { /* hosted timer must survive a transient enumeration failure */ }
        finally { Interlocked.Exchange(ref _sampling, 0); }
    }

    /// <summary>Computes diff CPU against the previous tick, appends the tick, and trims to the
    /// rolling window. Caller controls the clock for tests.</summary>
    internal void Ingest(IReadOnlyList<RawProcessSample> raw)
    {
        var now = _timeProvider.GetUtcNow();
        // The floor of 1 ms keeps the CPU division finite when the clock has not moved between
        // passes. On the first pass there is no baseline, so every CPU value stays 0.
        var elapsedMs = _hasBaseline
            ? Math.Max(1.0, (now - _prevSampledAt).TotalMilliseconds)
            : 0.0;
        var currentCpu = new Dictionary<ProcessHistoryKey, TimeSpan>(raw.Count);
        var entries = new List<TickEntry>(raw.Count);
        foreach (var p in raw)
        {
            var key = new ProcessHistoryKey(p.Pid, p.StartTime);
            // Cache later-appearing pids too, so their first tick already has a baseline.
            currentCpu[key] = p.CpuTime;
            double cpuPercent = 0.0;
            if (_hasBaseline && _prevCpuTimes.TryGetValue(key, out var prev))
            {
                // Matching (pid, start) key means the same process; a <=0 delta reports 0.
                var delta = (p.CpuTime - prev).TotalMilliseconds;
                if (delta > 0)
                {
                    // CPU time is spread over all logical cores and capped at 100. For example, a
                    // 1500 ms CPU delta over 3000 ms elapsed on 4 cores gives 1500 / 12000 * 100 =
                    // 12.5%.
                    cpuPercent = Math.Round(
                        Math.Clamp(delta / (elapsedMs * _coreCount) * 100.0, 0.0, 100.0), 1);
                }
            }
            entries.Add(new TickEntry(p.Pid, p.Name, cpuPercent, p.WorkingSetBytes));
        }

        lock (_gate)
        {
            // Readers take their snapshot under this lock. The baseline fields below stay outside
            // it because only the sampling pass touches them.
            _window.Enqueue(new Tick(now, entries));
            while (_window.Count > _sampleWindow) _window.Dequeue();
        }
        // Replacing the whole map, rather than merging into it, drops the baselines of processes
        // that have exited.
        _prevCpuTimes = currentCpu;
        _prevSampledAt = now;
        _hasBaseline = true;
    }

    /// <summary>History mode: the retained window as executable-name series (sorted by peak CPU,
    /// then peak memory), with per-name distinct pids. Peaks are computed from the ticks still in
    /// the window, so they agree with <see cref="GetSummary"/>.</summary>
    public ProcessHistoryDto GetHistory()
    {
        Tick[] snapshot;
        lock (_gate) snapshot = _window.ToArray();
        int windowTicks = snapshot.Length;
        if (windowTicks == 0) return new ProcessHistoryDto(0, 0, Array.Empty<ProcessHistoryEntryDto>());

        var cpu = new Dictionary<string, double[]>();
        var mem = new Dictionary<string, long[]>();
        var present = new Dictionary<string, bool[]>();
        var pids = new Dictionary<string, SortedSet<int>>();
        for (int i = 0; i < windowTicks; i++)
        {
            foreach (var e in snapshot[i].Entries)
            {
                if (!cpu.TryGetValue(e.Name, out var cpuArr))
                {
                    cpuArr = new double[windowTicks];
                    cpu[e.Name] = cpuArr;
                    mem[e.Name] = new long[windowTicks];
                    present[e.Name] = new bool[windowTicks];
                    pids[e.Name] = new SortedSet<int>();
                }
                // Several pids sharing an executable name in the same tick are added together, so
                // a name's CPU can exceed 100 per tick.
                cpuArr[i] += e.CpuPercent;
                mem[e.Name][i] += e.WorkingSetBytes;
                present[e.Name][i] = true;
                pids[e.Name].Add(e.Pid);
            }
        }

        double PeakCpu(string name) => cpu[name].Length == 0 ? 0.0 : cpu[name].Max();
        long PeakMem(string name) => mem[name].Length == 0 ? 0L : mem[name].Max();
        double AverageCpu(string name)
        {
            var values = cpu[name];
            var flags = present[name];
            double sum = 0;
            int count = 0;
            for (int i = 0; i < values.Length; i++)
            {
                // Ticks in which the name did not appear are left as zeros in the series but are
                // excluded from the average. For example, 10% and 20% over 2 of 5 ticks averages
                // to 15, not 6.
                if (!flags[i]) continue;
                sum += values[i];
                count++;
            }
            return count == 0 ? 0.0 : sum / count;
        }

        var names = cpu.Keys;
        var topByCpu = names.OrderByDescending(PeakCpu).Take(_topN);
        var topByMem = names.OrderByDescending(PeakMem).Take(_topN);
        var keep = new List<string>();
        var seen = new HashSet<string>();
        // This is the union of the top-N by CPU and the top-N by memory with duplicates removed,
        // so between N and 2N names are returned.
        foreach (var name in topByCpu.Concat(topByMem))
        {
            if (seen.Add(name)) keep.Add(name);
        }

        var entries = keep
            .OrderByDescending(PeakCpu)
            .ThenByDescending(PeakMem)
            .Select(name => new ProcessHistoryEntryDto(
                name,
                pids[name].ToArray(),
                cpu[name].Select(v => Math.Round(v, 1)).ToArray(),
                mem[name],
                Math.Round(PeakCpu(name), 1),
                Math.Round(AverageCpu(name), 1),
                PeakMem(name)))
            .ToArray();

        // The range spans the first to last tick timestamps, not ticks times cadence. With 40
        // ticks 3 s apart that is 39 * 3 = 117 s. A single tick falls back to one cadence.
        var rangeSeconds = windowTicks > 1
            ? (snapshot[^1].At - snapshot[0].At).TotalSeconds
            : _cadence.TotalSeconds;
        var range = (int)Math.Round(rangeSeconds);
        return new ProcessHistoryDto(windowTicks, range, entries);
    }

    /// <summary>Summary mode: per-name peak &amp; average across the retained window, sorted by peak
    /// CPU then peak memory. Aggregates per tick first so the peaks and averages match the history
    /// panel.</summary>
    public IReadOnlyList<ProcessSummary> GetSummary()
    {
        Tick[] snapshot;
        lock (_gate) snapshot = _window.ToArray();
        var totals = new Dictionary<string, NameTotals>();
        for (int tick = 0; tick < snapshot.Length; tick++)
        {
            foreach (var entry in snapshot[tick].Entries)
            {
                if (!totals.TryGetValue(entry.Name, out var t)) totals[entry.Name] = t = new NameTotals();
                t.Add(tick, entry.CpuPercent, entry.WorkingSetBytes);
            }
        }
        // Each name's last tick is still open after the loop and must be closed here, otherwise
        // its values are missing from the sums and peaks.
        foreach (var t in totals.Values) t.CloseTick();

        // Keep the same name-level top-N candidate set as History mode and rank it by peak CPU
        // then peak memory. The whole set is returned, up to twice top-N names, because the
        // memory attribution needs the top names by memory even when their CPU is low.
        var byCpu = totals.OrderByDescending(t => t.Value.PeakCpu).Take(_topN);
        var byMemory = totals.OrderByDescending(t => t.Value.PeakMemory).Take(_topN);
        var candidates = new Dictionary<string, NameTotals>();
        foreach (var (name, total) in byCpu.Concat(byMemory)) candidates.TryAdd(name, total);
        return candidates
            .OrderByDescending(t => t.Value.PeakCpu)
            .ThenByDescending(t => t.Value.PeakMemory)
            .Select(t => new ProcessSummary(
                t.Key,
                t.Value.CpuTicks == 0 ? 0.0 : Math.Round(t.Value.CpuSum / t.Value.CpuTicks, 1),
                t.Value.MemoryTicks == 0 ? 0.0 : t.Value.MemorySum / t.Value.MemoryTicks,
                t.Value.PeakMemory))
            .ToList();
    }

    private IReadOnlyList<RawProcessSample> DefaultReader()
    {
        var entries = _processList.Read();
        var samples = new List<RawProcessSample>(entries.Count);
        foreach (var e in entries)
        {
            samples.Add(new RawProcessSample(
                e.Pid,
                e.StartTime ?? DateTimeOffset.MinValue,
                e.Name,
                e.CpuTime,
                e.WorkingSetBytes));
        }
        return samples;
    }

    public void Dispose() => _timer?.Dispose();

    // Distinguishes a recycled pid (exited, replaced by a new process) from the same process:
    // the CPU baseline only carries over when both the pid and the start time match.
    private readonly record struct ProcessHistoryKey(int Pid, DateTimeOffset StartTime);

    private sealed record Tick(
        DateTimeOffset At,
        IReadOnlyList<TickEntry> Entries);

    private sealed record TickEntry(
        int Pid,
        string Name,
        double CpuPercent,
        long WorkingSetBytes);

    private sealed class NameTotals
    {
        /// <summary>
        /// -1 means no tick is open, so CloseTick does nothing until the first Add.
        /// </summary>
        private int _tick = -1;
        private double _tickCpu;
        private long _tickMemory;
        public double CpuSum { get; private set; }
        public int CpuTicks { get; private set; }
        public double PeakCpu { get; private set; }
        public double MemorySum { get; private set; }
        public int MemoryTicks { get; private set; }
        public long PeakMemory { get; private set; }

        /// <summary>Adds one process sample to its tick total, closing the previous tick on change.</summary>
        public void Add(int tick, double cpuPercent, long workingSetBytes)
        {
            // Entries arrive grouped by tick in ascending order, so a change of tick index means
            // the previous tick is complete.
            if (tick != _tick)
            {
                CloseTick();
                _tick = tick;
            }
            _tickCpu += cpuPercent;
            _tickMemory += workingSetBytes;
        }

        public void CloseTick()
        {
            if (_tick < 0) return;
            CpuSum += _tickCpu;
            CpuTicks++;
            PeakCpu = Math.Max(PeakCpu, _tickCpu);
            // Memory is averaged only over ticks with a non-zero total, while CPU is averaged over
            // every tick in which the name appeared.
            if (_tickMemory > 0) { MemorySum += _tickMemory; MemoryTicks++; }
            PeakMemory = Math.Max(PeakMemory, _tickMemory);
            _tick = -1;
            _tickCpu = 0;
            _tickMemory = 0;
        }
    }
}
