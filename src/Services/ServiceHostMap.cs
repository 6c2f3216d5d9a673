using System.Runtime.InteropServices;

namespace MelteNo.Core.Services;

/// <summary>One running service's host process.</summary>
/// <param name="Pid">The process the service is hosted in. Windows can host several services
/// per process, so several entries may share one PID.</param>
/// <param name="Name">The service's registered name (e.g. "WdiServiceHost").</param>
/// <param name="DisplayName">Its friendly name (e.g. "Diagnostic Service Host"). Never empty.</param>
public readonly record struct RunningService(int Pid, string Name, string DisplayName);

/// <summary>
/// The services hosted by a process, so that a shared host such as svchost can be shown by
/// the services it runs, the way Task Manager does.
/// </summary>
public interface IServiceHostMap
{
    /// <summary>
    /// The services running in <paramref name="pid"/>.
    ///
    /// <paramref name="startedAt"/> is when that process started, when known, and guards
    /// against PID reuse: a process that started after the last snapshot must not be given
    /// the services of the process that held its PID before.
    /// </summary>
    IReadOnlyList<RunningService> For(int pid, DateTimeOffset? startedAt = null);
}

/// <summary>No services known — for tests and platforms without the concept.</summary>
public sealed class EmptyServiceHostMap : IServiceHostMap
{
    public static readonly EmptyServiceHostMap Instance = new();

    public IReadOnlyList<RunningService> For(int pid, DateTimeOffset? startedAt = null) =>
        Array.Empty<RunningService>();
}

/// <summary>
/// Service attribution from a snapshot of the service control manager.
///
/// <para>The snapshot is kept for a short while rather than read on every lookup, and is
/// read again early when asked about a process that started after it was taken, because
/// PIDs are reused and that process would otherwise be shown with services that never ran
/// in it.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceHostMap : IServiceHostMap
{
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(15);

    private readonly TimeSpan _cacheTtl;
    private readonly TimeProvider _time;
    private readonly Func<IReadOnlyList<RunningService>> _read;
    private readonly object _gate = new();
    private Dictionary<int, RunningService[]> _byPid = new();
    private DateTimeOffset _readAt = DateTimeOffset.MinValue;

    public WindowsServiceHostMap(TimeSpan? cacheTtl = null, TimeProvider? timeProvider = null,
        Func<IReadOnlyList<RunningService>>? read = null)
    {
        _cacheTtl = cacheTtl ?? DefaultCacheTtl;
        _time = timeProvider ?? TimeProvider.System;
        _read = read ?? Read;
    }

    public IReadOnlyList<RunningService> For(int pid, DateTimeOffset? startedAt = null)
    {
        // PID 0 and negative PIDs never host a listed service, so they skip the lock and the
        // snapshot.
        if (pid <= 0)
        {
            return Array.Empty<RunningService>();
        }

        // Lookups and refreshes share one lock so that _byPid and _readAt always change together.
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // The snapshot is refreshed when it is older than the TTL, or when the asked process
            // started after it was taken. That guards against PID reuse. _readAt starts at
            // MinValue, so the first call always reads.
            if (now - _readAt >= _cacheTtl ||
                startedAt is { } started && started > _readAt)
            {
                // Services are grouped by host PID and sorted by display name, case-insensitively
                // in the current culture, so shared hosts list their services in a stable order.
                _byPid = _read()
                    .GroupBy(s => s.Pid)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray());
                // _readAt is taken from before the read. A process that starts during the read
                // therefore still counts as newer and triggers another refresh.
                _readAt = now;
            }

            return _byPid.TryGetValue(pid, out var services) ? services : Array.Empty<RunningService>();
        }
    }

    // --- Service control manager ----------------------------------------------------

    /// <summary>
    /// The Win32 services running right now and the process each runs in, read through
    /// EnumServicesStatusEx.
    ///
    /// Fails to empty, never throws: the map is decoration, and a telemetry sweep that stops
    /// reporting because a cosmetic lookup could not run is the wrong trade.
    /// </summary>
    public static IReadOnlyList<RunningService> Read()
    {
        var scm = OpenSCManager(machineName: null, databaseName: null, SC_MANAGER_ENUMERATE_SERVICE);
        if (scm == IntPtr.Zero)
        {
            return Array.Empty<RunningService>();
        }

        var buffer = IntPtr.Zero;
        try
        {
            // Sizing call: it fails with ERROR_MORE_DATA and writes the bytes needed.
            var resume = 0;
            EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                IntPtr.Zero, 0, out var bytesNeeded, out _, ref resume, pszGroupName: null);
            // Any outcome other than ERROR_MORE_DATA with a positive size, including success on an
            // empty set, yields no services.
            if (Marshal.GetLastWin32Error() != ERROR_MORE_DATA || bytesNeeded <= 0)
            {
                return Array.Empty<RunningService>();
            }

            var services = new List<RunningService>();
            var entrySize = Marshal.SizeOf<ENUM_SERVICE_STATUS_PROCESS>();

            // The set of services can change between the sizing call and the fetch; the
            // remainder is fetched in further rounds, at most eight.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                buffer = Marshal.AllocHGlobal(bytesNeeded);
                // The resume handle carries over between rounds. Each round therefore continues
                // where the previous one stopped instead of starting again.
                var ok = EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                    buffer, bytesNeeded, out var needed, out var returned, ref resume, pszGroupName: null);
                var error = ok ? 0 : Marshal.GetLastWin32Error();
                if (!ok && error != ERROR_MORE_DATA)
                {
                    break;
                }

                for (var i = 0; i < returned; i++)
                {
                    var entry = Marshal.PtrToStructure<ENUM_SERVICE_STATUS_PROCESS>(
                        IntPtr.Add(buffer, i * entrySize));
                    // Entries with process ID 0 cannot be attributed to any process and are
                    // skipped.
                    if (entry.ProcessId == 0)
                    {
                        continue;
                    }

                    var name = Marshal.PtrToStringUni(entry.ServiceName);
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // Without a display name the registered name stands in for it, rather
                    // than an empty row.
                    var display = Marshal.PtrToStringUni(entry.DisplayName);
                    services.Add(new RunningService((int)entry.ProcessId, name,
                        ProcessCatalog.WithoutUserSuffix(string.IsNullOrWhiteSpace(display) ? name : display)));
                }

                // The buffer is freed each round and reset to zero, so the finally block frees
                // only a buffer left by an exception or by the break.
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;

                if (ok)
                {
                    break;
                }

                // The buffer never shrinks between rounds. It grows to whatever the last call
                // reported.
                bytesNeeded = Math.Max(needed, bytesNeeded);
            }

            return services;
        }
        catch
        {
            return Array.Empty<RunningService>();
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            // The handle is closed on every path after a successful open, including the early
            // empty returns.
            CloseServiceHandle(scm);
        }
    }

    // winsvc.h declarations, exported by advapi32.

    private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    private const int SC_ENUM_PROCESS_INFO = 0;
    /// <summary>
    /// Only own-process and shared-process services are listed, not drivers, which have no host
    /// process.
    /// </summary>
    private const uint SERVICE_WIN32 = 0x30;     // OWN_PROCESS | SHARE_PROCESS
    private const uint SERVICE_ACTIVE = 0x1;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(
        IntPtr manager, int infoLevel, uint serviceType, uint serviceState,
        IntPtr services, int bufferSize, out int bytesNeeded, out int servicesReturned,
        ref int resumeHandle, string? pszGroupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>ENUM_SERVICE_STATUS_PROCESS (winsvc.h).</summary>
    private struct ENUM_SERVICE_STATUS_PROCESS
    {
        public IntPtr ServiceName;
        public IntPtr DisplayName;
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
}
