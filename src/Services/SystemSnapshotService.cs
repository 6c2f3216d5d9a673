/*
 * Builds one combined snapshot from the injected collectors plus startup-entry and temp-folder
 * scans, and lets concurrent callers share a single in-flight build task. Startup and temp scans
 * are cached against the injected TimeProvider with separate TTLs. Each cache has a generation
 * counter that its Invalidate method bumps, so a scan that began before an invalidation returns
 * its result without re-filling the cleared cache. InvalidateSecurity and InvalidateProcesses bump
 * the in-flight generation and drop the shared task, so the next GetAsync starts a fresh build.
 * The superseded build's cleanup then leaves any newer task alone. All of this mutable state is
 * guarded by the single _gate lock.
 */
using MelteNo.Core.Models;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

public sealed class SystemSnapshotService : ISnapshotCacheInvalidation
{
    // Startup entries and temp folders barely change, so their scans are cached
    // instead of re-walking the registry and measuring every temp folder on each
    // snapshot.
    public static readonly TimeSpan DefaultStartupTtl = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan DefaultTempTtl = TimeSpan.FromMinutes(5);

    private readonly SystemInfoService _systemInfo;
    private readonly DefenderService _defender;
    private readonly SecurityPostureService? _posture;
    private readonly ThreatDetectionService? _detections;
    private readonly ProcessInspectorService _processes;
    private readonly PerformanceSamplerService _performance;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _startupTtl;
    private readonly TimeSpan _tempTtl;
    /// <summary>
    /// Scan delegates that replace the registry and filesystem scans; when null, the constructor
    /// falls back to GetStartupItems and GetTempLocations.
    /// </summary>
    private readonly Func<IReadOnlyList<StartupItemDto>> _startupScan;
    /// <summary>
    /// Optional per-item impact calculator; when null, startup items pass through with Impact left
    /// as the scanners set it.
    /// </summary>
    private readonly Func<StartupItemDto, StartupImpactDto?>? _impactOf;
    private readonly Func<IReadOnlyList<TempLocationDto>> _tempScan;
    /// <summary>
    /// Guards _inFlight, _inFlightGeneration and both caches together with their timestamps and
    /// generations.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Shared build task; it is null when no build is running or after an invalidation has dropped
    /// it.
    /// </summary>
    private Task<SystemSnapshotDto>? _inFlight;
    /// <summary>
    /// Tags which build owns _inFlight, so a build that finishes after an invalidation does not
    /// clear the newer task.
    /// </summary>
    private long _inFlightGeneration;
    private IReadOnlyList<StartupItemDto>? _startupCache;
    private DateTimeOffset _startupCachedAt;
    private IReadOnlyList<TempLocationDto>? _tempCache;
    private DateTimeOffset _tempCachedAt;
    /// <summary>
    /// Bumped by the matching Invalidate method; a scan compares it before and after running to
    /// decide whether its result may be cached.
    /// </summary>
    private long _startupGeneration;
    private long _tempGeneration;

    public SystemSnapshotService(
        SystemInfoService systemInfo,
        DefenderService defender,
        ProcessInspectorService processes,
        PerformanceSamplerService performance,
        TimeProvider? timeProvider = null,
        TimeSpan? startupTtl = null,
        TimeSpan? tempTtl = null,
        Func<IReadOnlyList<StartupItemDto>>? startupScan = null,
        Func<IReadOnlyList<TempLocationDto>>? tempScan = null,
        SecurityPostureService? posture = null,
        ThreatDetectionService? detections = null,
        Func<StartupItemDto, StartupImpactDto?>? impactOf = null)
    {
        _impactOf = impactOf;
        _systemInfo = systemInfo;
        _defender = defender;
        _posture = posture;
        _detections = detections;
        _processes = processes;
        _performance = performance;
        // Cache ages, placeholder timestamps and the snapshot's own timestamp all read from this
        // provider.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _startupTtl = startupTtl ?? DefaultStartupTtl;
        _tempTtl = tempTtl ?? DefaultTempTtl;
        _startupScan = startupScan ?? GetStartupItems;
        _tempScan = tempScan ?? GetTempLocations;
    }

    // Concurrent snapshot requests share one in-flight build instead of each
    // re-running the whole pipeline.
    public Task<SystemSnapshotDto> GetAsync(CancellationToken cancellationToken)
    {
        Task<SystemSnapshotDto> build;
        lock (_gate)
        {
            // The task is created under the lock, so two racing callers cannot both start a build;
            // the second caller gets the first caller's task.
            build = _inFlight ??= BuildTrackedAsync(_inFlightGeneration);
        }

        // Cancellation only abandons this caller's wait; the shared build runs with
        // CancellationToken.None and still completes for the other callers.
        return build.WaitAsync(cancellationToken);
    }

    private async Task<SystemSnapshotDto> BuildTrackedAsync(long generation)
    {
        // Forces the method to return before doing any work. Without it, a build that completed
        // synchronously would run its finally while GetAsync still holds the lock, clearing
        // _inFlight before ??= stores the finished task, so that stale task would be reused
        // forever.
        await Task.Yield();

        try
        {
            return await BuildAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (_gate)
            {
                // After an invalidation the generation has moved on and _inFlight may hold a newer
                // build, which must not be cleared.
                if (_inFlightGeneration == generation)
                {
                    _inFlight = null;
                }
            }
        }
    }

    private async Task<SystemSnapshotDto> BuildAsync()
    {
        // Captured once at the start, for the cache TTL checks and the placeholder timestamps; the
        // snapshot's final timestamp is read again at the end, after the collectors have run.
        var now = _timeProvider.GetUtcNow();
        var system = _systemInfo.GetBasicInfo();
        // The collectors are awaited one after another, so the build's latency is their sum.
        var defender = await _defender.GetStatusAsync(CancellationToken.None).ConfigureAwait(false);
        var posture = _posture is null
            ? PostureUnavailable(now)
            : await _posture.GetAsync(CancellationToken.None).ConfigureAwait(false);
        var detections = _detections is null
            ? DetectionsUnavailable(now)
            : await _detections.GetAsync(CancellationToken.None).ConfigureAwait(false);
        // Returns the total process count together with at most 15 top entries.
        var (processCount, topProcesses) = await _processes.GetTopProcessesAsync(15, CancellationToken.None).ConfigureAwait(false);

        return new SystemSnapshotDto(
            system,
            defender,
            posture,
            detections,
            processCount,
            topProcesses,
            WithImpact(GetStartupItemsCached(now)),
            GetTempLocationsCached(now),
            _performance.GetLatest(),
            _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Copies each item with its Impact filled in, leaving the cached list untouched, so impact is
    /// recomputed on every snapshot even on a cache hit.
    /// </summary>
    private IReadOnlyList<StartupItemDto> WithImpact(IReadOnlyList<StartupItemDto> items)
    {
        if (_impactOf is null)
        {
            return items;
        }

        return items.Select(item => item with { Impact = _impactOf(item) }).ToArray();
    }

    private IReadOnlyList<StartupItemDto> GetStartupItemsCached(DateTimeOffset now)
    {
        long generation;
        lock (_gate)
        {
            // Example with the 60-second TTL: data cached at t is reused at t+59s; at t+60s the
            // age equals the TTL, the strict < fails and the registry is scanned again.
            if (_startupCache is not null && now - _startupCachedAt < _startupTtl)
            {
                return _startupCache;
            }

            generation = _startupGeneration;
        }

        // The scan runs outside the lock so other callers are not blocked; two concurrent misses
        // can therefore both scan.
        var items = _startupScan();

        lock (_gate)
        {
            // An invalidation during the scan changed the generation, so the result is returned to
            // this caller but not cached.
            if (_startupGeneration == generation)
            {
                _startupCache = items;
                // The cache age counts from the snapshot's start time, not from when the scan
                // finished.
                _startupCachedAt = now;
            }
        }

        return items;
    }

    private IReadOnlyList<TempLocationDto> GetTempLocationsCached(DateTimeOffset now)
    {
        long generation;
        lock (_gate)
        {
            if (_tempCache is not null && now - _tempCachedAt < _tempTtl)
            {
                return _tempCache;
            }

            generation = _tempGeneration;
        }

        var locations = _tempScan();

        lock (_gate)
        {
            if (_tempGeneration == generation)
            {
                _tempCache = locations;
                _tempCachedAt = now;
            }
        }

        return locations;
    }

    /// <summary>
    /// Reads through the same temp cache, so it can return sizes up to the temp TTL old.
    /// </summary>
    public long GetTempBytes() => GetTempLocationsCached(_timeProvider.GetUtcNow()).Sum(location => location.SizeBytes);

    public void InvalidateStartupItems()
    {
        lock (_gate)
        {
            _startupCache = null;
            // Clearing alone is not enough: the bump also makes any scan already running discard
            // its result instead of re-caching stale data.
            _startupGeneration++;
        }
    }

    public void InvalidateTempLocations()
    {
        lock (_gate)
        {
            _tempCache = null;
            _tempGeneration++;
        }
    }

    public void InvalidateSecurity()
    {
        // Resets the collectors' own caches first, then drops the shared build so the next
        // GetAsync does not reuse one that may have read pre-invalidation data. Callers already
        // awaiting the old task still receive its result.
        _defender.Invalidate();
        _posture?.Invalidate();
        _detections?.Invalidate();
        lock (_gate)
        {
            _inFlightGeneration++;
            _inFlight = null;
        }
    }

    /// <summary>
    /// Placeholder used when no posture collector was injected, so the snapshot always carries a
    /// posture block.
    /// </summary>
    private static SecurityPostureDto PostureUnavailable(DateTimeOffset now) => new(
        Verdict: "unavailable",
        Available: false,
        Source: "unknown",
        Products: Array.Empty<SecurityProductDto>(),
        Firewall: new FirewallPostureDto(null, null, null),
        Message: "Security posture collector is not configured.",
        CollectedAt: now,
        ContractVersion: 1);

    private static ThreatDetectionReportDto DetectionsUnavailable(DateTimeOffset now) => new(
        Source: "unavailable",
        Available: false,
        ActiveCount: 0,
        TotalCount: 0,
        Detections: Array.Empty<ThreatDetectionDto>(),
        Message: "Threat detection collector is not configured.",
        CollectedAt: now,
        ContractVersion: 1);

    /// <summary>Read-only scan of the user and machine startup locations.</summary>
    public static IReadOnlyList<StartupItemDto> ScanStartupItems() => GetStartupItems();

    private static IReadOnlyList<StartupItemDto> GetStartupItems()
    {
        // Returns an empty list off Windows, which also keeps the registry reads behind a platform
        // check.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<StartupItemDto>();
        }

        var items = new List<StartupItemDto>();
        // Each Run key is paired with its own StartupApproved map; the WOW6432Node key uses the
        // "Run32" map.
        ReadRunKey(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU\\Run", ReadStartupApproved(Registry.CurrentUser, "Run"), items);
        ReadRunKey(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", "HKLM\\Run", ReadStartupApproved(Registry.LocalMachine, "Run"), items);
        ReadRunKey(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM\\Run32", ReadStartupApproved(Registry.LocalMachine, "Run32"), items);

        // The per-user folder uses the current user's StartupFolder map, and the common folder
        // uses the machine-wide one.
        TryAddStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "StartupFolder", ReadStartupApproved(Registry.CurrentUser, "StartupFolder"), items);
        TryAddStartupFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "CommonStartupFolder", ReadStartupApproved(Registry.LocalMachine, "StartupFolder"), items);

        // Windows' own entries are dropped as noise.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        items.RemoveAll(item => StartupEntries.IsWindowsOwn(item.Command, windows, ImageSignature.Read));

        return items;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, byte[]> ReadStartupApproved(RegistryKey root, string kind)
    {
        // Keyed case-insensitively by value or file name, so lookups tolerate casing differences.
        var map = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // Any registry failure returns whatever entries were read before it.
        try
        {
            using var key = root.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\{kind}");
            if (key is null)
            {
                // Never-toggled machines have no StartupApproved hive — everything
                // simply stays enabled.
                return map;
            }

            foreach (var name in key.GetValueNames())
            {
                // Only binary values are kept; values of other types are ignored.
                if (key.GetValue(name) is byte[] state)
                {
                    map[name] = state;
                }
            }
        }
        catch
        {
        }

        return map;
    }

    public void InvalidateProcesses()
    {
        _processes.Invalidate();
        lock (_gate)
        {
            // Same as the security invalidation: it forces the next GetAsync to build a new
            // snapshot instead of joining the current one.
            _inFlightGeneration++;
            _inFlight = null;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadRunKey(
        RegistryKey root,
        string subKeyPath,
        string source,
        IReadOnlyDictionary<string, byte[]> approved,
        List<StartupItemDto> items)
    {
        // An exception stops reading this key; entries already added from it stay in the list.
        try
        {
            using var key = root.OpenSubKey(subKeyPath);
            if (key is null)
            {
                return;
            }

            foreach (var name in key.GetValueNames())
            {
                // A null value becomes an empty command, and non-string values are rendered with
                // ToString.
                var value = key.GetValue(name)?.ToString() ?? string.Empty;
                items.Add(new StartupItemDto(name, value, source, StartupEntries.IsApproved(approved.GetValueOrDefault(name)), Impact: null));
            }
        }
        catch
        {
        }
    }

    private static void TryAddStartupFolder(string folder, string source, IReadOnlyDictionary<string, byte[]> approved, List<StartupItemDto> items)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }

            foreach (var file in Directory.EnumerateFiles(folder))
            {
                // desktop.ini is skipped, so folder settings files are not listed as startup
                // entries.
                if (string.Equals(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The display name drops the extension, but the approval lookup uses the full file
                // name with its extension.
                items.Add(new StartupItemDto(
                    Path.GetFileNameWithoutExtension(file),
                    file,
                    source,
                    StartupEntries.IsApproved(approved.GetValueOrDefault(Path.GetFileName(file))),
                    Impact: null));
            }
        }
        catch
        {
        }
    }

    private static IReadOnlyList<TempLocationDto> GetTempLocations()
    {
        // Scans the user temp path plus SystemRoot\Temp when that variable is set.
        var folders = new List<string> { Path.GetTempPath() };
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        if (!string.IsNullOrEmpty(systemRoot))
        {
            folders.Add(Path.Combine(systemRoot, "Temp"));
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var locations = new List<TempLocationDto>();
        foreach (var folder in folders)
        {
            // Trimming the trailing separator and comparing case-insensitively treats
            // "C:\Windows\Temp\" and "c:\windows\temp" as one folder, so it is measured once.
            var key = folder.TrimEnd(Path.DirectorySeparatorChar);
            if (string.IsNullOrEmpty(key) || !seen.Add(key))
            {
                continue;
            }

            locations.Add(MeasureFolder(folder));
        }

        return locations;
    }

    private static TempLocationDto MeasureFolder(string path)
    {
        long size = 0;
        var fileCount = 0;
        try
        {
            if (Directory.Exists(path))
            {
                var options = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true
                };

                // IgnoreInaccessible skips unreadable subdirectories, and the per-file catch skips
                // files that vanish or cannot be read, so one bad entry does not stop the total.
                foreach (var file in Directory.EnumerateFiles(path, "*", options))
                {
                    try
                    {
                        size += new FileInfo(file).Length;
                        fileCount++;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        // A missing folder reports 0 bytes and 0 files; an error part-way through keeps the totals
        // reached so far.
        return new TempLocationDto(path, size, fileCount);
    }
}
