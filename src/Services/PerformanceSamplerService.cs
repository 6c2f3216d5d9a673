/*
 * Samples host CPU, memory, network throughput, packet rates, per-disk I/O and ICMP latency on
 * three independent timers, and caches the results for readers. CpuTick runs every 2s and builds
 * both the published PerformanceSampleDto and a chart point. It combines a fresh CPU and memory
 * read with the throughput and disk values that ThroughputTick caches every 6s and the latency
 * that ProbeLatencyOnceAsync stores every 10s. Cached sample and history state is read and written
 * under _gate, and latency under _latencyGate. Each timer callback uses an Interlocked flag, so an
 * overlapping callback returns at once instead of running concurrently. Platform counters and the
 * network baseline are created lazily on the first CPU tick, and measured values are also pushed
 * to an optional metric sink.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelteNo.Core.Models;
using Microsoft.Extensions.Hosting;

namespace MelteNo.Core.Services;

public sealed partial class PerformanceSamplerService : IHostedService, IDisposable
{
    /// <summary>
    /// Length of the short down, up and memory sparkline queues, which is 40 seconds of history at
    /// the 2s cadence.
    /// </summary>
    private const int HistorySize = 20;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    // Throughput (adapter bytes) and disk rates change slowly; sampling them less often cuts
    // the fixed per-tick cost of the network-interface + performance-counter work
    // without any visible loss of fidelity.
    private static readonly TimeSpan ThroughputInterval = TimeSpan.FromSeconds(6);

    // ICMP round trip is comparatively slow; probing it on its own cadence means a tick no
    // longer blocks the metrics loop for up to 800ms waiting on a reply.
    private static readonly TimeSpan LatencyInterval = TimeSpan.FromSeconds(10);

    // Detailed chart history cap (30 minutes at the 2s sampling cadence).
    internal const int ChartHistorySize = 900;

    /// <summary>
    /// Guards the sparkline queues, the chart history and clock, _cpuWindow, _latest, and the
    /// cached throughput and disk fields that CpuTick reads and ThroughputTick writes.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A separate lock, so the latency probe's short writes never contend with the larger _gate
    /// section in CpuTick.
    /// </summary>
    private readonly object _latencyGate = new();
    private readonly Queue<double> _downHistory = new();
    private readonly Queue<double> _upHistory = new();
    private readonly Queue<double> _memoryHistory = new();
    private readonly CpuPerformanceWindow _cpuWindow;

    // Chart history. TimestampMs is the Unix epoch ms derived from a Stopwatch anchored at the
    // first sample; each CPU tick enqueues one point under _gate.
    private readonly Queue<(long TimestampMs, double? CpuPercent, double? MemoryPercent, double? DownMbps, double? UpMbps)> _chartHistory = new();
    private readonly Stopwatch _chartClock = new();
    /// <summary>
    /// Unix epoch milliseconds captured when _chartClock first starts; each chart timestamp is this
    /// value plus the stopwatch's elapsed time.
    /// </summary>
    private long _chartClockOriginMs;

    /// <summary>
    /// Injectable so callers can replace the ICMP ping; when none is given, the constructor wires
    /// up DefaultLatencyProbeAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<double?>> _latencyProbe;
    private readonly IMetricSampleSink? _metricSink;
    private Timer? _timer;
    private Timer? _throughputTimer;
    private Timer? _latencyTimer;
    /// <summary>
    /// Each of these three flags is 0 when idle and 1 while its callback runs, set and cleared with
    /// Interlocked.Exchange.
    /// </summary>
    private int _sampling;
    private int _samplingThroughput;
    private int _probingLatency;
    /// <summary>
    /// Stays 0 until the first successful probe; a failed probe leaves the previous value in place.
    /// </summary>
    private double _latestLatencyMs;

    [SupportedOSPlatform("windows")]
    private readonly List<(string[] Letters, PerformanceCounter Read, PerformanceCounter Write)> _diskCounters = new();
    /// <summary>
    /// True only when at least one disk counter pair was built without an exception.
    /// </summary>
    private bool _diskCountersReady;

    private PerformanceCounter? _cpuCounter;

    private bool _cpuCounterReady;

    // macOS CPU is host (not per-process) busy ticks, so it is a delta between two samples.
    private (ulong Busy, ulong Total)? _macCpuTicks;

    // The CPU and disk counters and the network baseline are primed lazily on the first tick
    // instead of blocking StartAsync.
    private readonly object _primeGate = new();
    /// <summary>
    /// Volatile so that the unlocked fast-path check in EnsurePrimed sees the write made inside the
    /// lock.
    /// </summary>
    private volatile bool _primed;

    /// <summary>
    /// The last cumulative network totals and their timestamp, seeded by SampleNetworkBaseline and
    /// then advanced on every ThroughputTick.
    /// </summary>
    private long _lastBytesReceived;
    private long _lastBytesSent;
    private long _lastPacketsReceived;
    private long _lastPacketsSent;
    private DateTimeOffset _lastSampleAt;
    private bool _hasBaseline;
    private double _downloadMbps;
    private double _uploadMbps;
    /// <summary>
    /// False until ThroughputTick has computed a rate from two readings; while false, chart points
    /// store null throughput instead of 0.
    /// </summary>
    private bool _throughputMeasured;
    private long _packetsInPerSec;
    private long _packetsOutPerSec;
    private IReadOnlyList<DiskIoDto> _disks = Array.Empty<DiskIoDto>();
    private PerformanceSampleDto _latest = PerformanceSampleDto.Empty();

    public PerformanceSamplerService(CpuPerformanceOptions cpuPerformanceOptions, Func<CancellationToken, Task<double?>>? latencyProbe = null, IMetricSampleSink? metricSink = null, string? latencyProbeHost = null)
    {
        _cpuWindow = new CpuPerformanceWindow(cpuPerformanceOptions);
        // The fallback closes over latencyProbeHost, so a null host reaches
        // DefaultLatencyProbeAsync, which substitutes its own address.
        _latencyProbe = latencyProbe ?? (ct => DefaultLatencyProbeAsync(latencyProbeHost, ct));
        _metricSink = metricSink;
    }

    // Latest latency updated asynchronously by ProbeLatencyOnceAsync (off the 2s metrics tick).
    internal double LatestLatencyMs
    {
        get
        {
            lock (_latencyGate)
                return _latestLatencyMs;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The CPU timer fires immediately and primes the platform on its first run. The throughput
        // timer starts one Interval later, so a baseline normally exists by then. If none exists
        // yet, ThroughputTick just records its reading as the baseline.
        _timer = new Timer(_ => CpuTick(), null, TimeSpan.Zero, Interval);
        _throughputTimer = new Timer(_ => ThroughputTick(), null, Interval, ThroughputInterval);
        // The returned task is discarded, which is acceptable because ProbeLatencyOnceAsync
        // catches probe failures itself.
        _latencyTimer = new Timer(_ => _ = ProbeLatencyOnceAsync(), null, TimeSpan.Zero, LatencyInterval);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Only suspends the timers; they and the counters are released in Dispose.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _throughputTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _latencyTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        return Task.CompletedTask;
    }

    public PerformanceSampleDto GetLatest()
    {
        lock (_gate)
            return _latest;
    }

    /// <param name="seconds">When set, only points stamped within the last <paramref name="seconds"/>
    /// of the most recent sample are returned. Relative to the server's own newest point.</param>
    public PerformanceHistoryDto GetHistory(int? seconds = null)
    {
        (long TimestampMs, double? CpuPercent, double? MemoryPercent, double? DownMbps, double? UpMbps)[] points;
        lock (_gate)
        {
            // Copied under the lock so that filtering and projection run without holding _gate.
            points = _chartHistory.ToArray();
        }

        // Chart timestamps only increase, so SkipWhile drops exactly the leading points that are
        // too old. For example, seconds=60 with a newest point at 1,000,000 ms gives a cutoff of
        // 940,000, and every point stamped before that is removed.
        if (seconds is > 0 && points.Length > 0)
        {
            var latestTimestamp = points[^1].TimestampMs;
            var cutoff = latestTimestamp - (seconds.Value * TimeSpan.MillisecondsPerSecond);
            points = points.SkipWhile(p => p.TimestampMs < cutoff).ToArray();
        }

        // WindowSeconds is the configured capacity, 900 points × 2s = 1800, not the span actually
        // held.
        return new PerformanceHistoryDto(
            Available: points.Length > 0,
            IntervalSeconds: (int)Interval.TotalSeconds,
            WindowSeconds: ChartHistorySize * (int)Interval.TotalSeconds,
            Timestamps: points.Select(p => p.TimestampMs).ToArray(),
            CpuPercent: points.Select(p => p.CpuPercent).ToArray(),
            MemoryPercent: points.Select(p => p.MemoryPercent).ToArray(),
            DownloadMbps: points.Select(p => p.DownMbps).ToArray(),
            UploadMbps: points.Select(p => p.UpMbps).ToArray());
    }

    // Initializes the platform counters and the network baseline once, on the first tick.
    private void EnsurePrimed()
    {
        // Fast path that avoids taking the lock on every tick after the first.
        if (_primed)
            return;

        lock (_primeGate)
        {
            // Checked again under the lock so that two racing first callers initialise the
            // counters only once.
            if (_primed)
                return;

            // Each initialiser catches its own exceptions, so a failure in one still lets the
            // others run and priming still completes.
            TryInitCpuCounter();
            TryInitDiskCounters();
            SampleNetworkBaseline();

            _primed = true;
        }
    }

    // Internal hook for tests: takes a single CPU sample without requiring a running timer.
    internal void SampleCpuOnce() => CpuTick();

    // Internal hook for tests: whether the lazy one-time platform prime has completed.
    internal bool HasPrimed => _primed;

    private void TryInitCpuCounter()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var counter = new PerformanceCounter("Processor Information", "% Processor Time", "_Total", readOnly: true);
            // A rate counter's first NextValue has no previous reading to compare against, so this
            // call is discarded and later reads return real percentages.
            counter.NextValue();
            _cpuCounter = counter;
            _cpuCounterReady = true;
        }
        catch
        {
            // CPU stays not-available.
        }
    }

    private void TryInitDiskCounters()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var category = new PerformanceCounterCategory("PhysicalDisk");
            foreach (var instance in category.GetInstanceNames())
            {
                if (instance.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Keeps the drive letters named in the instance, e.g. "0 C: D:" yields ["C","D"];
                // an instance with no "X:" token is skipped.
                var letters = instance
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(part => part.Length >= 2 && char.IsLetter(part[0]) && part[1] == ':')
                    .Select(part => char.ToUpperInvariant(part[0]).ToString())
                    .ToArray();

                if (letters.Length == 0)
                    continue;

                var read = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", instance, readOnly: true);
                var write = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", instance, readOnly: true);
                // Primes each rate counter so that its first real read in ReadDiskThroughput is
                // meaningful.
                read.NextValue();
                write.NextValue();
                _diskCounters.Add((letters, read, write));
            }
            _diskCountersReady = _diskCounters.Count > 0;
        }
        catch
        {
            // Pairs added before the exception stay in _diskCounters and are still disposed in
            // Dispose, but they are never read.
            _diskCountersReady = false;
        }
    }

    private void SampleNetworkBaseline()
    {
        try
        {
            var (bytesReceived, bytesSent, packetsReceived, packetsSent) = ReadNetworkTotals();
            _lastBytesReceived = bytesReceived;
            _lastBytesSent = bytesSent;
            _lastPacketsReceived = packetsReceived;
            _lastPacketsSent = packetsSent;
            _lastSampleAt = DateTimeOffset.UtcNow;
            _hasBaseline = true;
        }
        catch
        {
            _hasBaseline = false;
        }
    }

    /// <summary>
    /// Keeps only CPU, memory, and chart refresh deterministic. Cached throughput/latency/disk
    /// rate state is attached so a 2s tick never blocks on network or PerfCounter providers.
    /// </summary>
    private void CpuTick()
    {
        // If the previous tick, such as a slow first prime, is still running, this one is skipped
        // rather than queued.
        if (Interlocked.Exchange(ref _sampling, 1) == 1)
        {
            return;
        }

        try
        {
            // The first tick pays for counter creation and the network baseline, which keeps
            // StartAsync from blocking.
            EnsurePrimed();

            var now = DateTimeOffset.UtcNow;
            var latency = GetLatestLatency();

            var (cpuAvailable, cpuUsage) = ReadCpuUsage();
            var memoryUsedPercent = ReadMemoryUsedPercent();
            // The sparkline needs a number, so unavailable memory becomes 0 there, while the chart
            // point keeps null.
            var memoryForHistory = memoryUsedPercent ?? 0;

            // The short-term CPU buffer is fed from the exact same CPU sample the dashboard displays.
            if (cpuAvailable)
            {
                // Sink calls happen outside _gate so a slow sink cannot hold up GetLatest or
                // GetHistory.
                _metricSink?.Record(MetricSeries.Cpu, cpuUsage);
            }

            if (memoryUsedPercent is { } memoryUsed)
            {
                _metricSink?.Record(MetricSeries.Memory, memoryUsed);
            }

            lock (_gate)
            {
                // The CPU window is updated on every tick, including unavailable ones, with the
                // availability flag passed through.
                var cpuPressure = _cpuWindow.AddSample(cpuAvailable, cpuUsage);
                var cpuHistory = _cpuWindow.History;

                // These cached rates change only every 6s, so each value usually appears in the 2s
                // sparkline about three times.
                PushHistory(_downHistory, _downloadMbps);
                PushHistory(_upHistory, _uploadMbps);
                PushHistory(_memoryHistory, memoryForHistory);

                // The epoch anchor is taken once; after that, timestamps advance by monotonic
                // stopwatch time, so wall-clock changes cannot reorder chart points.
                if (!_chartClock.IsRunning)
                {
                    _chartClockOriginMs = now.ToUnixTimeMilliseconds();
                    _chartClock.Start();
                }

                _chartHistory.Enqueue((
                    TimestampMs: _chartClockOriginMs + _chartClock.ElapsedMilliseconds,
                    CpuPercent: cpuAvailable ? cpuUsage : null,
                    MemoryPercent: memoryUsedPercent,
                    DownMbps: _throughputMeasured ? _downloadMbps : null,
                    UpMbps: _throughputMeasured ? _uploadMbps : null));
                // Trims to 900 points, 30 minutes, dropping the oldest first.
                while (_chartHistory.Count > ChartHistorySize)
                {
                    _chartHistory.Dequeue();
                }

                // Replaced as a whole under _gate, so GetLatest returns either the old or the new
                // sample and never a partly built one.
                _latest = new PerformanceSampleDto(
                    Available: true,
                    DownloadMbps: _downloadMbps,
                    UploadMbps: _uploadMbps,
                    LatencyMs: latency,
                    PacketsInPerSec: _packetsInPerSec,
                    PacketsOutPerSec: _packetsOutPerSec,
                    CpuAvailable: cpuAvailable,
                    CpuUsagePercent: cpuUsage,
                    CpuHistory: cpuHistory,
                    CpuSustainedHighUsage: cpuPressure.IsSustainedHighUsage,
                    CpuSustainedAveragePercent: cpuPressure.AverageUsagePercent,
                    CpuSustainedSampleCount: cpuPressure.SampleCount,
                    MemoryUsedPercent: memoryUsedPercent ?? 0,
                    MemoryHistory: _memoryHistory.ToArray(),
                    DownloadHistory: _downHistory.ToArray(),
                    UploadHistory: _upHistory.ToArray(),
                    Disks: _disks,
                    CollectedAt: now);
            }
        }
        finally
        {
            // Cleared in finally so that an exception cannot leave later ticks permanently
            // skipped.
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    // Captures network interface throughput outside the CPU timer. This keeps the 2-second
    // CPU cadence isolated from NetworkInterface enumeration.
    private void ThroughputTick()
    {
        if (Interlocked.Exchange(ref _samplingThroughput, 1) == 1)
        {
            return;
        }

        try
        {
            var now = DateTimeOffset.UtcNow;

            var downloadMbps = 0.0;
            var uploadMbps = 0.0;
            long packetsInPerSec = 0;
            long packetsOutPerSec = 0;
            var hasValidSample = false;

            try
            {
                var (bytesReceived, bytesSent, packetsReceived, packetsSent) = ReadNetworkTotals();

                if (_hasBaseline)
                {
                    // Floored at 1 ms to avoid dividing by zero when two readings share a
                    // timestamp.
                    var elapsedSeconds = Math.Max(0.001, (now - _lastSampleAt).TotalSeconds);

                    // A drop in totals, for example when an interface goes down, is clamped to 0
                    // instead of producing a negative rate.
                    var bytesIn = Math.Max(0, bytesReceived - _lastBytesReceived);
                    var bytesOut = Math.Max(0, bytesSent - _lastBytesSent);
                    // Bytes become megabits per second: 7,500,000 bytes over 6s gives 60,000,000
                    // bits, 60 Mb, and 10 Mbps.
                    downloadMbps = bytesIn * 8 / 1_000_000.0 / elapsedSeconds;
                    uploadMbps = bytesOut * 8 / 1_000_000.0 / elapsedSeconds;

                    var packetsIn = Math.Max(0, packetsReceived - _lastPacketsReceived);
                    var packetsOut = Math.Max(0, packetsSent - _lastPacketsSent);
                    packetsInPerSec = (long)(packetsIn / elapsedSeconds);
                    packetsOutPerSec = (long)(packetsOut / elapsedSeconds);
                    hasValidSample = true;
                }

                // The baseline moves forward even when no rate was computed, so the next tick
                // measures from this reading.
                _lastBytesReceived = bytesReceived;
                _lastBytesSent = bytesSent;
                _lastPacketsReceived = packetsReceived;
                _lastPacketsSent = packetsSent;
                _lastSampleAt = now;
                _hasBaseline = true;
            }
            catch
            {
            }

            // The sink receives only real deltas; a failed or baseline-only tick records nothing.
            if (hasValidSample)
            {
                _metricSink?.Record(MetricSeries.Download, downloadMbps);
                _metricSink?.Record(MetricSeries.Upload, uploadMbps);
            }

            // Disk counters are read before taking _gate, keeping the locked section to plain
            // assignments.
            var disks = ReadDiskThroughput();

            lock (_gate)
            {
                // After a failed read these become 0 and _throughputMeasured becomes false, so the
                // chart shows a gap rather than a zero.
                _downloadMbps = Math.Round(downloadMbps, 2);
                _uploadMbps = Math.Round(uploadMbps, 2);
                _throughputMeasured = hasValidSample;
                _packetsInPerSec = packetsInPerSec;
                _packetsOutPerSec = packetsOutPerSec;
                _disks = disks;
            }
        }
        finally
        {
            Interlocked.Exchange(ref _samplingThroughput, 0);
        }
    }

    private static (long BytesReceived, long BytesSent, long PacketsReceived, long PacketsSent) ReadNetworkTotals()
    {
        long bytesReceived = 0;
        long bytesSent = 0;
        long packetsReceived = 0;
        long packetsSent = 0;
        // Totals are summed over interfaces that are up and not loopback or tunnel, so an
        // interface joining or leaving shifts the totals between ticks.
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            // A single interface whose statistics cannot be read is left out of the sum without
            // failing the rest.
            try
            {
                var stats = nic.GetIPStatistics();
                bytesReceived += stats.BytesReceived;
                bytesSent += stats.BytesSent;
                packetsReceived += stats.UnicastPacketsReceived + stats.NonUnicastPacketsReceived;
                packetsSent += stats.UnicastPacketsSent + stats.NonUnicastPacketsSent;
            }
            catch
            {
            }
        }

        return (bytesReceived, bytesSent, packetsReceived, packetsSent);
    }

    private (bool DataAvailable, double UsagePercent) ReadCpuUsage()
    {
        if (OperatingSystem.IsMacOS())
        {
            return ReadMacCpuUsage();
        }

        // On platforms other than macOS or Windows, and on Windows when the counter failed to
        // initialise, CPU is reported as unavailable.
        if (!_cpuCounterReady || _cpuCounter is null || !OperatingSystem.IsWindows())
        {
            return (false, 0);
        }

        try
        {
            var raw = _cpuCounter.NextValue();
            // The counter can briefly read outside 0–100, so it is clamped and then rounded to one
            // decimal.
            var clamped = Math.Clamp(raw, 0f, 100f);
            var rounded = Math.Round(clamped, 1);
            return (true, rounded);
        }
        catch
        {
            return (false, 0);
        }
    }

    // Runs one latency probe and publishes it atomically off the 2s metrics tick.
    internal async Task ProbeLatencyOnceAsync()
    {
        if (Interlocked.Exchange(ref _probingLatency, 1) == 1)
        {
            return;
        }

        try
        {
            double? measured;
            try
            {
                // No cancellation is passed; the default probe is bounded by its own 800 ms ping
                // timeout.
                measured = await _latencyProbe(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                measured = null;
            }

            // Only a successful measurement replaces the stored value, so the dashboard keeps the
            // last good latency through failures.
            if (measured is { } latency)
            {
                lock (_latencyGate)
                {
                    _latestLatencyMs = latency;
                }

                _metricSink?.Record(MetricSeries.Latency, latency);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _probingLatency, 0);
        }
    }

    private static async Task<double?> DefaultLatencyProbeAsync(string? host, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        // Times out after 800 ms, falling back to a fixed address when no host was configured.
        var reply = await ping.SendPingAsync(host ?? "1.1.1.1", 800).ConfigureAwait(false);
        // Any status other than Success, including a timeout, yields null.
        return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
    }

    [SupportedOSPlatform("macos")]
    private (bool DataAvailable, double UsagePercent) ReadMacCpuUsage()
    {
        // The current reading is stored before validation, so even the first or an invalid call
        // sets up the next delta.
        var previous = _macCpuTicks;
        var current = MacHost.CpuTicks();
        _macCpuTicks = current;

        if (previous is not { } prev || current is not { } cur)
            return (false, 0);

        var (prevBusy, prevTotal) = prev;
        var (busy, total) = cur;
        // If the total ticks did not advance, no interval exists to divide by. Otherwise, for
        // example, prev (100, 400) and cur (160, 500) give 60/100 = 60%.
        if (total <= prevTotal)
            return (false, 0);

        var usage = (double)(busy - prevBusy) / (total - prevTotal) * 100d;
        return (true, Math.Round(Math.Clamp(usage, 0, 100), 1));
    }

    private static double? ReadMemoryUsedPercent()
    {
        if (OperatingSystem.IsMacOS())
        {
            var (total, available) = MacHost.Memory();
            // Rounded to a whole percent, e.g. total 16 GB with 4 GB available gives 75.
            return total == 0 ? null : Math.Round((total - available) * 100d / total);
        }
        if (!OperatingSystem.IsWindows())
            return null;
        // GlobalMemoryStatusEx requires dwLength to hold the structure's size before the call.
        var status = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // dwMemoryLoad is already a whole percentage, so no arithmetic is needed on Windows.
        return GlobalMemoryStatusEx(ref status) ? status.dwMemoryLoad : null;
    }

    /// <summary>
    /// Field order and types mirror the Win32 MEMORYSTATUSEX layout, which the P/Invoke call fills
    /// in place.
    /// </summary>
    private struct MemoryStatusEx
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    private double GetLatestLatency()
    {
        lock (_latencyGate)
            return _latestLatencyMs;
    }

    private IReadOnlyList<DiskIoDto> ReadDiskThroughput()
    {
        // When no counters are ready, an empty list leaves the DTO's disk array empty.
        if (!_diskCountersReady || !OperatingSystem.IsWindows())
            return Array.Empty<DiskIoDto>();

        var result = new List<DiskIoDto>(_diskCounters.Count);
        foreach (var (letters, read, write) in _diskCounters)
        {
            try
            {
                // Bytes per second divided by 1024×1024, then rounded to one decimal, e.g.
                // 5,242,880 bytes/s becomes 5.0.
                var readMbps = Math.Round(read.NextValue() / 1024.0 / 1024.0, 1);
                var writeMbps = Math.Round(write.NextValue() / 1024.0 / 1024.0, 1);
                // A physical disk holding several volumes is recorded under one comma-joined key.
                var key = string.Join(",", letters);
                _metricSink?.Record(MetricSeries.ReadOf(key), readMbps);
                _metricSink?.Record(MetricSeries.WriteOf(key), writeMbps);
                // Each letter on a shared physical disk receives the same read and write figures.
                foreach (var letter in letters)
                {
                    result.Add(new DiskIoDto(letter, readMbps, writeMbps));
                }
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps the queue at HistorySize by dropping the oldest entries after each enqueue.
    /// </summary>
    private static void PushHistory(Queue<double> history, double value)
    {
        history.Enqueue(value);
        while (history.Count > HistorySize)
            history.Dequeue();
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _throughputTimer?.Dispose();
        _latencyTimer?.Dispose();
        // Performance counters are created only on Windows, so elsewhere stopping the timers is
        // all the cleanup needed.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _cpuCounter?.Dispose();
        _cpuCounter = null;
        foreach (var (_, read, write) in _diskCounters)
        {
            read.Dispose();
            write.Dispose();
        }
        _diskCounters.Clear();
    }
}
