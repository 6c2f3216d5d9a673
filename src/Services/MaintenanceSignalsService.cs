using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The signals the System page offers maintenance on: the power source, what the recycle bin
/// holds, how much the browsers cache, and which apps crashed or hung lately. Measuring the caches
/// walks many files, so the set is cached; an action that empties the bin or a cache invalidates it.
/// </summary>
public sealed class MaintenanceSignalsService : IMaintenanceSignalsInvalidation
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);

    /// <summary>How far back crashes and hangs are counted.</summary>
    public const int CrashWindowDays = 7;

    private readonly IOptimizationFileSystem _fileSystem;
    private readonly IPowerStatusReader _power;
    private readonly IAppCrashReader _crashes;
    private readonly Func<IReadOnlyList<string>> _browserCachePaths;
    private readonly TimeProvider _timeProvider;
    private readonly InvalidatableCache<MaintenanceSignalsDto> _cache;

    public MaintenanceSignalsService(
        IOptimizationFileSystem fileSystem,
        IPowerStatusReader power,
        IAppCrashReader crashes,
        Func<IReadOnlyList<string>> browserCachePaths,
        TimeProvider? timeProvider = null)
    {
        _fileSystem = fileSystem;
        _power = power;
        _crashes = crashes;
        _browserCachePaths = browserCachePaths;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _cache = new InvalidatableCache<MaintenanceSignalsDto>(DefaultTtl, _timeProvider, signals => signals.CollectedAt);
    }

    /// <summary>The cached signals, or a new reading when none is fresh or <paramref name="fresh"/> asks for one.</summary>
    public MaintenanceSignalsDto Get(bool fresh)
    {
        if (fresh)
        {
            _cache.Invalidate();
        }

        // Collection is synchronous, so the cache's task is already complete when no other
        // caller holds the gate.
        return _cache.GetAsync(_ => Task.FromResult(Collect()), CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Invalidate() => _cache.Invalidate();

    private MaintenanceSignalsDto Collect()
    {
        var now = _timeProvider.GetUtcNow();
        return new MaintenanceSignalsDto(_power.Read(), ReadRecycleBin(), MeasureBrowserCaches(), ReadCrashes(now), now);
    }

    private RecycleBinSignalDto ReadRecycleBin()
    {
        if (!_fileSystem.HasRecycleBin)
        {
            return new RecycleBinSignalDto(false, 0, 0);
        }

        if (_fileSystem.GetRecycleBinInfo() is { } info)
        {
            return new RecycleBinSignalDto(true, info.TotalBytes, info.ItemCount);
        }

        // A file system that can only count items still answers the count; the size stays zero.
        return _fileSystem.GetRecycleBinItemCount() is { } count
            ? new RecycleBinSignalDto(true, 0, count)
            : new RecycleBinSignalDto(false, 0, 0);
    }

    /// <summary>
    /// Sums every file under the existing cache folders. A folder or file that cannot be read
    /// (a browser holding it open) is skipped and marks the total partial rather than failing it.
    /// </summary>
    private BrowserCacheSignalDto MeasureBrowserCaches()
    {
        long size = 0;
        var measured = false;
        var partial = false;
        foreach (var folder in _browserCachePaths())
        {
            if (!_fileSystem.DirectoryExists(folder))
            {
                continue;
            }

            measured = true;
            try
            {
                foreach (var file in _fileSystem.EnumerateFiles(folder, recursive: true))
                {
                    try
                    {
                        size += _fileSystem.GetFileLength(file);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        partial = true;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                partial = true;
            }
        }

        // With no cache folder on this machine there is nothing to offer cleaning, which is not
        // the same as an empty cache.
        return new BrowserCacheSignalDto(measured, size, partial);
    }

    /// <summary>Crashes and hangs per app over the window, the most troubled app first.</summary>
    private AppCrashSignalDto ReadCrashes(DateTimeOffset now)
    {
        var read = _crashes.Read(now.AddDays(-CrashWindowDays));
        if (read.Error is not null)
        {
            return new AppCrashSignalDto(false, CrashWindowDays, [], read.Error);
        }

        var dayAgo = now.AddDays(-1);
        var apps = read.Events
            .GroupBy(e => e.AppName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new AppCrashDto(
                g.Key,
                g.Count(e => !e.IsHang),
                g.Count(e => e.IsHang),
                g.Max(e => e.At),
                g.Count(e => !e.IsHang && e.At >= dayAgo),
                g.Count(e => e.IsHang && e.At >= dayAgo)))
            .OrderByDescending(a => a.Crashes + a.Hangs)
            .ThenByDescending(a => a.LastAt)
            .ToArray();
        return new AppCrashSignalDto(true, CrashWindowDays, apps);
    }
}
