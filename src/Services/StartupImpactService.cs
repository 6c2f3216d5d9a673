using System.Text.Json;
using MelteNo.Core.Models;
using Microsoft.Extensions.Hosting;

namespace MelteNo.Core.Services;

/// <summary>
/// Measures what each startup item costs a boot: the CPU time and I/O its processes had used by
/// the end of the first minutes after boot. The levels follow the thresholds Windows' own startup
/// list uses: high above 1 s of CPU or 3 MB of I/O, medium from 300 ms or 300 KB, low below both.
/// </summary>
/// <remarks>
/// A measurement can only be taken in a run that started within <see cref="Window"/> of boot;
/// later the processes' totals include ordinary use. The last measurement is therefore kept at
/// the persistence path, so a run started later (or a restarted agent) still answers.
/// </remarks>
public sealed class StartupImpactService : IHostedService, IDisposable
{
    /// <summary>How long after boot the startup processes' totals are read.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(3);

    private const long HighCpuMilliseconds = 1000;
    private const long MediumCpuMilliseconds = 300;
    private const long HighIoBytes = 3L * 1024 * 1024;
    private const long MediumIoBytes = 300L * 1024;

    private readonly ISystemProcessList _processList;
    private readonly Func<IReadOnlyList<StartupItemDto>> _startupItemSource;
    private readonly string _persistencePath;
    private readonly TimeProvider _timeProvider;
    private readonly Func<TimeSpan> _uptime;
    private readonly CancellationTokenSource _stopping = new();
    private IReadOnlyDictionary<string, StartupImpactDto> _impacts = new Dictionary<string, StartupImpactDto>();

    /// <summary>The uptime is the time since boot; the system's tick count unless a test hands one in.</summary>
    public StartupImpactService(
        ISystemProcessList processList,
        Func<IReadOnlyList<StartupItemDto>> startupItemSource,
        string persistencePath,
        TimeProvider? timeProvider = null,
        Func<TimeSpan>? uptime = null)
    {
        _processList = processList;
        _startupItemSource = startupItemSource;
        _persistencePath = persistencePath;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _uptime = uptime ?? (() => TimeSpan.FromMilliseconds(Environment.TickCount64));
    }

    /// <summary>The item's last measured impact, or null when it was never seen running at boot.</summary>
    public StartupImpactDto? ImpactOf(StartupItemDto item)
        => Volatile.Read(ref _impacts).GetValueOrDefault(KeyOf(item));

    /// <summary>Restores the last measurement, then schedules this boot's when the window is still open.</summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Load();
        var remaining = Window - _uptime();
        if (remaining >= TimeSpan.Zero)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(remaining, _timeProvider, _stopping.Token).ConfigureAwait(false);
                    Measure();
                }
                catch (OperationCanceledException)
                {
                    // Stopped before the window closed: the previous measurement stays.
                }
            }, CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose() => _stopping.Dispose();

    /// <summary>
    /// Reads the process list once and charges each startup item with the processes of its image
    /// that started within the window after boot; a process relaunched later is not the startup
    /// launch. Items with no such process are left unmeasured. Replaces the held measurement and
    /// saves it.
    /// </summary>
    internal void Measure()
    {
        var now = _timeProvider.GetUtcNow();
        var boot = now - _uptime();
        var processes = _processList.Read();
        var impacts = new Dictionary<string, StartupImpactDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _startupItemSource())
        {
            var image = StartupEntries.ImageName(item.Command);
            var launched = processes
                .Where(p => image is not null
                    && string.Equals(p.Name, image, StringComparison.OrdinalIgnoreCase)
                    && p.StartTime is { } started && started >= boot && started <= boot + Window)
                .ToList();
            if (launched.Count == 0)
            {
                continue;
            }

            var cpu = (long)launched.Sum(p => p.CpuTime.TotalMilliseconds);
            var io = launched.Sum(p => p.IoBytes);
            impacts[KeyOf(item)] = new StartupImpactDto(LevelOf(cpu, io), cpu, io, now);
        }

        Volatile.Write(ref _impacts, impacts);
        Save(impacts);
    }

    internal static string LevelOf(long cpuMilliseconds, long ioBytes)
        => cpuMilliseconds > HighCpuMilliseconds || ioBytes > HighIoBytes ? "high"
            : cpuMilliseconds >= MediumCpuMilliseconds || ioBytes >= MediumIoBytes ? "medium"
            : "low";

    /// <summary>An entry is identified by where it is registered and its name, as in the registry.</summary>
    private static string KeyOf(StartupItemDto item) => $"{item.Source}\\{item.Name}";

    private void Load()
    {
        try
        {
            if (File.Exists(_persistencePath)
                && JsonSerializer.Deserialize<Dictionary<string, StartupImpactDto>>(File.ReadAllText(_persistencePath)) is { } saved)
            {
                Volatile.Write(ref _impacts, new Dictionary<string, StartupImpactDto>(saved, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable file leaves every item unmeasured until the next boot measures again.
        }
    }

    private void Save(IReadOnlyDictionary<string, StartupImpactDto> impacts)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_persistencePath))!);
            // Written to a sibling and moved over, so a crash mid-write keeps the previous file.
            var temporary = _persistencePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(impacts));
            File.Move(temporary, _persistencePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The measurement still answers for this run.
        }
    }
}
