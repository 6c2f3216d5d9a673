using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Read-only live hardware sensors: CPU load/clock, GPU load and dedicated memory, and physical
/// disk health from the Windows Storage provider. Every value is measured data only — no process
/// names or weak inferences. Each metric is independently optional (null) when the counters or WMI
/// provider are missing on the host, so a missing sensor can never fail the whole snapshot.
/// </summary>
/// <remarks>
/// CPU and GPU metrics are best-effort and OS-dependent: Windows server SKUs generally expose the
/// counter paths used here, but the GPU Engine counters can be absent (no GPU, disabled provider,
/// or Server Core). When a path is unreadable the metric reports null rather than guessing.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class HardwareSensorService : IHardwareSensors, IDisposable
{
    public static readonly TimeSpan DefaultStorageCacheTtl = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultCpuCacheTtl = TimeSpan.FromMilliseconds(750);

    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _storageCacheTtl;
    private readonly Func<StorageSensorReadResult> _storageReader;
    private readonly TimeSpan _cpuCacheTtl;
    private readonly Func<CpuReading> _cpuReader;
    private readonly Func<double> _maxClockReader;
    private readonly Func<GpuReading> _gpuReader;

    private readonly object _gate = new(); // guards the lazy counter handles and the 'read once' flags
    private readonly object _cpuGate = new(); // guards the coupled CPU counter reads and CPU cache
    private bool _cpuInitialized;
    private bool _gpuInitialized;
    private PerformanceCounter? _cpuLoadCounter;
    private PerformanceCounter? _cpuClockCounter;          // Processor Information\Processor Frequency (MHz)
    private PerformanceCounter? _cpuMaxFreqPercentCounter; // Processor Information\% of Maximum Frequency
    private double _maxClockMhz;
    private bool _maxClockRead;
    private PerformanceCounterCategory? _gpuEngineCategory;
    private PerformanceCounterCategory? _gpuMemoryCategory;
    private string? _gpuName;
    private Dictionary<string, CounterSample> _prevEngineSamples = [];

    private StorageSensorReadResult? _storageCache;
    private DateTimeOffset _storageCachedAt;
    private CpuReading? _cpuCache;
    private DateTimeOffset _cpuCachedAt;

    public HardwareSensorService(
        TimeProvider? timeProvider = null,
        TimeSpan? storageCacheTtl = null,
        Func<StorageSensorReadResult>? storageReader = null,
        TimeSpan? cpuCacheTtl = null,
        Func<CpuReading>? cpuReader = null,
        Func<double>? maxClockReader = null,
        Func<GpuReading>? gpuReader = null)
    {
        // Every reader can be injected, and leaving one as null selects the live Windows
        // implementation. The TTLs default to 30 s for storage and 750 ms for the CPU.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _storageCacheTtl = storageCacheTtl ?? DefaultStorageCacheTtl;
        _storageReader = storageReader ?? ReadStorage;
        _cpuCacheTtl = cpuCacheTtl ?? DefaultCpuCacheTtl;
        _cpuReader = cpuReader ?? ReadCpuLive;
        _maxClockReader = maxClockReader ?? ReadMaxClockMhz;
        _gpuReader = gpuReader ?? ReadGpuLive;
    }

    public HardwareSensorsDto GetSensors()
    {
        // _gate serialises whole snapshots, so the GPU baseline swap and the storage cache are
        // only touched by one caller at a time. _cpuGate is always taken inside _gate here, never
        // the other way round.
        lock (_gate)
        {
            try
            {
                var cpu = ReadCpuCached();
                var gpu = BuildGpu(_gpuReader());
                var storage = ReadStorageCached();

                // CPU clock: live reading when available, else the
                // manufacturer-published max clock recorded at startup.
                var clockMhz = cpu.ClockMhz ?? NameplateClockMhz();

                // The snapshot counts as available if any single sensor yielded data. Storage
                // availability is reported separately through StorageProviderAvailable and StorageProviderMessage.
                var anySensorData = cpu.LoadPercent.HasValue || clockMhz.HasValue || gpu is not null || storage.Disks.Count > 0;
                return new HardwareSensorsDto(
                    Available: anySensorData,
                    Message: anySensorData ? null : "No hardware sensor data is available on this machine.",
                    CpuClockMhz: clockMhz,
                    CpuLoadPercent: cpu.LoadPercent,
                    Gpu: gpu,
                    Storage: storage.Disks,
                    StorageProviderAvailable: storage.Available,
                    StorageProviderMessage: storage.Message,
                    CollectedAt: _timeProvider.GetUtcNow());
            }
            catch (Exception ex)
            {
                // Any exception that escapes the per-sensor handling turns the whole snapshot into
                // Unavailable instead of propagating to the caller.
                return HardwareSensorsDto.Unavailable("Sensor read failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The CPU tile alone: the same cached reading and nameplate fallback as <see cref="GetSensors"/>,
    /// without touching the GPU counters or the storage provider.
    /// </summary>
    public CpuSensorsDto GetCpuSensors()
    {
        try
        {
            var cpu = ReadCpuCached();
            var clockMhz = cpu.ClockMhz ?? NameplateClockMhz();
            return new CpuSensorsDto(cpu.LoadPercent.HasValue || clockMhz.HasValue, clockMhz, cpu.LoadPercent, _timeProvider.GetUtcNow());
        }
        catch
        {
            // As in GetSensors, a failed read is an unavailable tile rather than an error.
            return new CpuSensorsDto(false, null, null, _timeProvider.GetUtcNow());
        }
    }

    private void EnsureCpuInitialized()
    {
        if (_cpuInitialized)
        {
            return;
        }

        // The flag is set before initialising, so a failing or partial init is never retried.
        // Counters that failed to open stay null for the lifetime of this instance.
        _cpuInitialized = true;
        InitCpuCounters();
    }

    private void EnsureGpuInitialized()
    {
        if (_gpuInitialized)
        {
            return;
        }

        // Same rule as for the CPU: GPU counter discovery runs at most once, even when it finds
        // nothing.
        _gpuInitialized = true;
        InitGpuCounters();
    }

    /// <summary>
    /// CPU clock and load are coupled across two counters (% of Maximum Frequency and the max
    /// clock), so refresh them atomically within the TTL instead of mixing live and fallback
    /// samples gathered at different times.
    /// </summary>
    private CpuReading ReadCpuCached()
    {
        lock (_cpuGate)
        {
            var now = _timeProvider.GetUtcNow();
            // Any reading is cached, including one whose values are all null. With the 750 ms
            // default, a second call inside that window reuses the reading, and the delta-based
            // counters are not sampled twice in quick succession.
            if (_cpuCache is not null && now - _cpuCachedAt < _cpuCacheTtl)
            {
                return _cpuCache;
            }

            var reading = _cpuReader();
            _cpuCache = reading;
            _cpuCachedAt = now;
            return reading;
        }
    }

    private double? NameplateClockMhz()
    {
        lock (_cpuGate)
        {
            EnsureMaxClock();
            // A max clock of 0 means unknown and maps to null. This figure is used only when no
            // live or percent-derived clock exists.
            return _maxClockMhz > 0 ? Math.Round(_maxClockMhz) : null;
        }
    }

    private void EnsureMaxClock()
    {
        if (_maxClockRead)
        {
            return;
        }

        // The flag is set before the read, so a 0 result, which means unavailable, is kept and WMI
        // is not queried again.
        _maxClockRead = true;
        _maxClockMhz = _maxClockReader();
    }

    private CpuReading ReadCpuLive()
    {
        EnsureCpuInitialized();
        return new CpuReading(ReadCpuLoad(), ReadCpuClock());
    }

    private StorageSensorReadResult ReadStorageCached()
    {
        var now = _timeProvider.GetUtcNow();
        if (_storageCache is not null && now - _storageCachedAt < _storageCacheTtl)
        {
            return _storageCache;
        }

        var read = _storageReader();
        // Only successful reads are cached. A failed provider read is returned once and retried on
        // the next call instead of being pinned as unavailable for the whole TTL.
        if (read.Available)
        {
            _storageCache = read;
            _storageCachedAt = now;
        }

        return read;
    }

    private void InitCpuCounters()
    {
        // Total CPU utilization (real load %). Driven by the processor-information utility counter,
        // with the classic processor-time counters as fallbacks.
        string[][] loadPaths =
        [
            ["Processor Information", "% Processor Utility"],
            ["Processor Information", "% Processor Time"],
            ["Processor", "% Processor Time"],
        ];
        foreach (var path in loadPaths)
        {
            try
            {
                var counter = new PerformanceCounter(path[0], path[1], "_Total", readOnly: true);
                // Rate counters return 0 on their first NextValue. Priming here means the first
                // real read already has a baseline; a throw on priming also rejects that path.
                counter.NextValue(); // first NextValue primes the delta-based counter
                _cpuLoadCounter = counter;
                break;
            }
            catch
            {
                // try next path
            }
        }

        // Current CPU clock (MHz), read live from the processor-information counter, with the
        // synthesized manufacturer max clock (% of Maximum Frequency) as a fallback when this
        // instance doesn't report a current frequency on silicon that supports it.
        string[] processorInfoInstances = ["_Total", "0,_Total", "0,0"];
        foreach (var instance in processorInfoInstances)
        {
            try
            {
                var counter = new PerformanceCounter("Processor Information", "Processor Frequency", instance, readOnly: true);
                counter.NextValue();
                _cpuClockCounter = counter;
                break;
            }
            catch
            {
                // try next instance
            }
        }

        foreach (var instance in processorInfoInstances)
        {
            try
            {
                var counter = new PerformanceCounter("Processor Information", "% of Maximum Frequency", instance, readOnly: true);
                counter.NextValue();
                _cpuMaxFreqPercentCounter = counter;
                break;
            }
            catch
            {
                // try next instance
            }
        }

        // The max clock must be known before the first ReadCpuClock call, because the percent
        // fallback needs _maxClockMhz > 0. This runs under _cpuGate via ReadCpuCached, and
        // EnsureMaxClock relies on that lock.
        EnsureMaxClock();
    }

    private static double ReadMaxClockMhz()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT MaxClockSpeed FROM Win32_Processor");
            foreach (ManagementObject p in searcher.Get())
            {
                if (p["MaxClockSpeed"] is not null && double.TryParse(p["MaxClockSpeed"]!.ToString(), out var mhz) && mhz > 0)
                {
                    return mhz;
                }
            }
        }
        catch
        {
            // unavailable
        }

        return 0;
    }

    private void InitGpuCounters()
    {
        // Adapter label (best effort) for the GPU tile.
        _gpuName = ReadGpuName();

        // GPU Engine utilization is delta-based: record an initial per-engine sample set, then
        // sum the per-engine utilization deltas on each read.
        try
        {
            var engineCategory = new PerformanceCounterCategory("GPU Engine");
            // The baseline is taken at initialisation so the first ReadGpuLive already has a
            // previous sample to diff against.
            _prevEngineSamples = SnapshotEngineSamples(engineCategory.ReadCategory());
            _gpuEngineCategory = engineCategory;
        }
        catch
        {
            _gpuEngineCategory = null;
        }

        // Adapter memory (bytes) → MB.
        try
        {
            _gpuMemoryCategory = PerformanceCounterCategory.Exists("GPU Adapter Memory")
                ? new PerformanceCounterCategory("GPU Adapter Memory")
                : null;
        }
        catch
        {
            _gpuMemoryCategory = null;
        }
    }

    /// <summary>Last "Utilization Percentage" sample per GPU Engine instance, keyed by instance name.</summary>
    private static Dictionary<string, CounterSample> SnapshotEngineSamples(InstanceDataCollectionCollection data)
    {
        var samples = new Dictionary<string, CounterSample>();
        foreach (InstanceDataCollection counter in data.Values)
        {
            if (counter.CounterName != "Utilization Percentage")
            {
                continue;
            }

            foreach (InstanceData instance in counter.Values)
            {
                samples[instance.InstanceName] = instance.Sample;
            }
        }

        return samples;
    }

    private static string? ReadGpuName()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            foreach (ManagementObject adapter in searcher.Get())
            {
                var name = adapter["Name"]?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name.Trim();
                }
            }
        }
        catch
        {
            // unavailable
        }

        return null;
    }

    private double? ReadCpuLoad()
    {
        if (_cpuLoadCounter is null)
        {
            return null;
        }

        try
        {
            var value = _cpuLoadCounter.NextValue();
            // The value is clamped to the 0–100 range and rounded to one decimal place.
            return Math.Round(Math.Clamp(value, 0, 100), 1);
        }
        catch
        {
            return null;
        }
    }

    private double? ReadCpuClock()
    {
        if (_cpuClockCounter is not null)
        {
            try
            {
                var mhz = _cpuClockCounter.NextValue();
                if (mhz > 0)
                {
                    return Math.Round(mhz);
                }
            }
            catch
            {
                // fall through to the synthesized fallback
            }
        }

        if (_cpuMaxFreqPercentCounter is not null && _maxClockMhz > 0)
        {
            try
            {
                var percent = _cpuMaxFreqPercentCounter.NextValue();
                if (percent > 0)
                {
                    // Worked example: a max clock of 3000 MHz at a "% of Maximum Frequency"
                    // reading of 115 gives 3450 MHz. This path is taken only when the live
                    // frequency counter is missing, throws, or reads 0.
                    return Math.Round(_maxClockMhz * percent / 100.0);
                }
            }
            catch
            {
                // fall through to the nameplate fallback
            }
        }

        return null;
    }

    private GpuReading ReadGpuLive()
    {
        EnsureGpuInitialized();
        double? load = null;
        if (_gpuEngineCategory is not null)
        {
            try
            {
                var data = _gpuEngineCategory.ReadCategory();
                double sum = 0;
                var anySample = false;
                var current = new Dictionary<string, CounterSample>();
                foreach (InstanceDataCollection counter in data.Values)
                {
                    if (counter.CounterName != "Utilization Percentage")
                    {
                        continue;
                    }

                    foreach (InstanceData instance in counter.Values)
                    {
                        var sample = instance.Sample;
                        current[instance.InstanceName] = sample;
                        anySample = true;
                        if (_prevEngineSamples.TryGetValue(instance.InstanceName, out var previous))
                        {
                            try
                            {
                                // Utilization comes from the pair of the previous and current raw
                                // samples, not from one sample. A pair that cannot be compared is
                                // skipped instead of voiding the whole reading.
                                sum += CounterSampleCalculator.ComputeCounterValue(previous, sample);
                            }
                            catch
                            {
                                // skip non-comparable sample pair
                            }
                        }
                    }
                }

                // The current set replaces the previous one outright. An engine instance that
                // appears for the first time adds nothing to this sum and only becomes a baseline
                // for the next read; engines that disappear are dropped.
                _prevEngineSamples = current;
                // Load is reported as 0 rather than null when samples exist but none had a prior
                // baseline, for example on the first read after initialisation.
                if (anySample)
                {
                    // The sum covers every engine instance, so it can pass 100 on multi-engine
                    // adapters; clamping caps it at 100.
                    load = Math.Round(Math.Clamp(sum, 0, 100), 1);
                }
            }
            catch
            {
                // keep load null
            }
        }

        double? memory = null;
        if (_gpuMemoryCategory is not null)
        {
            try
            {
                var data = _gpuMemoryCategory.ReadCategory();
                double bytes = 0;
                var any = false;
                foreach (InstanceDataCollection counter in data.Values)
                {
                    if (counter.CounterName != "Dedicated Usage")
                    {
                        continue;
                    }

                    foreach (InstanceData instance in counter.Values)
                    {
                        bytes += instance.RawValue;
                        any = true;
                    }
                }

                // A total of zero dedicated bytes is treated as no reading and is reported as
                // null. Worked example: 536870912 bytes / 1048576 gives 512 MB.
                if (any && bytes > 0)
                {
                    memory = Math.Round(bytes / 1048576.0); // bytes → MB
                }
            }
            catch
            {
                // keep memory null
            }
        }

        return new GpuReading(load, memory, _gpuName);
    }

    private static GpuSensorDto? BuildGpu(GpuReading reading)
    {
        // The tile is omitted only when the adapter name, load and memory are all missing. A name
        // with no readings still produces a tile.
        if (reading.Name is null && reading.LoadPercent is null && reading.MemoryUsedMb is null)
        {
            return null;
        }

        return new GpuSensorDto(
            Name: reading.Name ?? "Graphics Adapter",
            LoadPercent: reading.LoadPercent,
            MemoryUsedMb: reading.MemoryUsedMb,
            MemoryTotalMb: null);
    }

    private static StorageSensorReadResult ReadStorage()
    {
        var drives = new List<StorageSensorDto>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            var query = new ObjectQuery("SELECT FriendlyName, SerialNumber, HealthStatus FROM MSFT_PhysicalDisk");
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var disks = searcher.Get();
            foreach (ManagementObject disk in disks)
            {
                using var _ = disk;
                var friendly = disk["FriendlyName"]?.ToString()?.Trim();
                // Disks whose name is blank still get listed, under a generic label.
                if (string.IsNullOrWhiteSpace(friendly))
                {
                    friendly = "Physical Disk";
                }

                var health = MapHealthStatus(disk["HealthStatus"]);
                drives.Add(new StorageSensorDto(
                    friendly,
                    disk["SerialNumber"]?.ToString(),
                    health,
                    null,
                    null));
            }
        }
        catch
        {
            return new StorageSensorReadResult(
                Disks: [],
                Available: false,
                Message: "Windows Storage provider could not be read; provider health and remaining-life evidence are unavailable.");
        }

        return new StorageSensorReadResult(drives, true, null);
    }

    private static string? MapHealthStatus(object? raw)
    {
        if (raw is null)
        {
            return null;
        }

        // Numeric codes 0, 1 and 2 map to named states, and any other number maps to "Unknown". A
        // value that is not a number is passed through as its text.
        if (ushort.TryParse(raw.ToString(), out var code))
        {
            return code switch
            {
                0 => "Healthy",
                1 => "Warning",
                2 => "Unhealthy",
                _ => "Unknown",
            };
        }

        return raw.ToString();
    }

    public void Dispose()
    {
        // The counters are disposed under the same lock that CPU reads take, so a dispose never
        // interleaves with a read that is in flight.
        lock (_cpuGate)
        {
            _cpuLoadCounter?.Dispose();
            _cpuClockCounter?.Dispose();
            _cpuMaxFreqPercentCounter?.Dispose();
        }

        lock (_gate)
        {
            _gpuEngineCategory = null; // these hold no native resources; release the references
            _gpuMemoryCategory = null;
            _prevEngineSamples.Clear();
        }
    }

    public sealed record StorageSensorReadResult(
        IReadOnlyList<StorageSensorDto> Disks,
        bool Available,
        string? Message);

    public sealed record CpuReading(double? LoadPercent, double? ClockMhz);

    public sealed record GpuReading(double? LoadPercent, double? MemoryUsedMb, string? Name);
}
