using System.Diagnostics;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Starts a Microsoft Defender full scan and tracks it until it ends, so the "scan" action cannot
/// stack a second scan on a running one and the Defender status can say since when one runs.
/// </summary>
public sealed class DefenderFullScan
{
    private const string ActionId = "scan";

    private readonly Func<Task>? _runScan;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private Task? _scan;
    private DateTimeOffset _since;

    /// <summary>The real scan on Windows; elsewhere there is no Defender to ask.</summary>
    public DefenderFullScan()
        : this(OperatingSystem.IsWindows() ? RunMpCmdRunFullScan : null, null)
    {
    }

    /// <summary>
    /// <paramref name="runScan"/> starts a scan (throwing when it cannot) and returns a task that
    /// ends with it; null means the platform has none.
    /// </summary>
    internal DefenderFullScan(Func<Task>? runScan, TimeProvider? timeProvider)
    {
        _runScan = runScan;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>When the running scan started (ISO 8601), or null when none runs.</summary>
    public string? RunningSince
    {
        get
        {
            lock (_gate)
            {
                return _scan is { IsCompleted: false } ? _since.ToString("o") : null;
            }
        }
    }

    /// <summary>Starts a full scan unless one this agent started still runs. Returns once the
    /// scan has started, not when it ends: a full scan takes up to hours.</summary>
    public Task<ActionResultDto> StartAsync(CancellationToken cancellationToken)
    {
        if (_runScan is null)
        {
            return Task.FromResult(new ActionResultDto(false, ActionId, ActionResultCodes.Unsupported,
                "A Microsoft Defender scan is only available on Windows."));
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(new ActionResultDto(false, ActionId, ActionResultCodes.Cancelled,
                "The scan was not started."));
        }

        lock (_gate)
        {
            if (_scan is { IsCompleted: false })
            {
                return Task.FromResult(new ActionResultDto(true, ActionId, ActionResultCodes.StillRunning,
                    "A full scan is already running.", Details: _since.ToString("o")));
            }

            try
            {
                _scan = _runScan();
            }
            catch (Exception exception)
            {
                return Task.FromResult(new ActionResultDto(false, ActionId, ActionResultCodes.ExecutionFailed,
                    "The full scan could not be started.", Details: exception.Message));
            }

            _since = _timeProvider.GetUtcNow();
            return Task.FromResult(new ActionResultDto(true, ActionId, ActionResultCodes.Started,
                "A full scan has started.", Details: _since.ToString("o")));
        }
    }

    /// <summary>
    /// Runs <c>MpCmdRun.exe -Scan -ScanType 2</c> (full scan). The command line tool lives for the
    /// length of the scan, so its exit marks the scan's end.
    /// </summary>
    private static Task RunMpCmdRunFullScan()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Windows Defender", "MpCmdRun.exe");
        var process = Process.Start(new ProcessStartInfo(path, "-Scan -ScanType 2")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        }) ?? throw new InvalidOperationException("MpCmdRun.exe did not start.");

        return WaitAndDispose(process);

        static async Task WaitAndDispose(Process process)
        {
            using (process)
            {
                await process.WaitForExitAsync().ConfigureAwait(false);
            }
        }
    }
}
