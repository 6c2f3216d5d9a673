/*
 * Gathers a snapshot of the host into a BasicSystemInfoDto: OS, CPU, memory, drives, uptime and
 * session, with Windows and macOS branches chosen at run time. GetBasicInfo reads every part fresh
 * on each call. GetIssueInfo reuses an OS and CPU description read once per instance, and a
 * fixed-drive list kept for 30 seconds under a lock. Both drive lists come from ListDrives, and
 * each fixed drive's cloud provider comes from the optional detector. Memory comes from the nested
 * NativeMemoryStatus, which yields zeros instead of throwing when no platform call succeeds.
 */
using System.Linq;
using System.Runtime.InteropServices;
using MelteNo.Core.Models;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

public sealed class SystemInfoService
{
    /// <summary>
    /// Optional; when it is null, every drive's cloud provider is null.
    /// </summary>
    private readonly CloudStorageDetector? _cloud;
    // The session (Windows) or user id (macOS) this process runs under; fixed for the process.
    private static readonly int CurrentSessionId = ReadCurrentSessionId();
    // The fixed-drive list of an issue report is cached for a short time.
    private (System.Collections.Generic.IReadOnlyList<DriveInfoDto> Drives, long TakenAtTick)? _fixedDrives;
    /// <summary>
    /// Serializes the check-and-refresh of _fixedDrives, so concurrent issue reports share one
    /// drive read instead of each overwriting the cache.
    /// </summary>
    private readonly object _fixedDrivesGate = new();
    private static readonly TimeSpan FixedDrivesFreshFor = TimeSpan.FromSeconds(30);

    public SystemInfoService(CloudStorageDetector? cloud = null)
    {
        _cloud = cloud;
    }

    /// <summary>
    /// Reads every value fresh, including the OS description, the CPU lookup and all ready drives
    /// of any type. Uptime is whole seconds since boot from the tick counter, truncated.
    /// </summary>
    public BasicSystemInfoDto GetBasicInfo()
    {
        var memory = NativeMemoryStatus.Read();
        return new BasicSystemInfoDto(
            AppName: "core",
            MachineName: Environment.MachineName,
            UserName: Environment.UserName,
            OsDescription: WindowsOsInfo.GetCommercialDescription(),
            OsArchitecture: RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
            CpuModel: GetCpuModel(),
            ProcessorCount: Environment.ProcessorCount,
            TotalMemoryBytes: memory.TotalPhysical,
            AvailableMemoryBytes: memory.AvailablePhysical,
            Drives: GetDrives(),
            SystemUptimeSeconds: Environment.TickCount64 / 1000,
            RuntimeVersion: RuntimeInformation.FrameworkDescription,
            CapturedAt: DateTimeOffset.UtcNow,
            SessionId: CurrentSessionId);
    }

    private static string GetCpuModel()
    {
        // macOS is checked before Windows; any other OS gets the placeholder rather than an
        // exception.
        if (OperatingSystem.IsMacOS())
            return MacHost.CpuModel() ?? "Unknown CPU";
        if (!OperatingSystem.IsWindows())
            return "Unknown CPU";
        // On Windows the first processor's name stands for the CPU. A missing key or value falls
        // back to the placeholder, and Trim strips surrounding whitespace.
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return key?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "Unknown CPU";
    }

    /// <summary>
    /// Same shape as GetBasicInfo but cheaper on repeat calls: OS and CPU come from _osAndCpu, and
    /// only ready fixed drives are listed, from the 30-second cache.
    /// </summary>
    public BasicSystemInfoDto GetIssueInfo()
    {
        var memory = NativeMemoryStatus.Read();
        (string os, string cpu) = _osAndCpu.Value;
        return new BasicSystemInfoDto(
            "core",
            Environment.MachineName,
            Environment.UserName,
            os,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.ProcessArchitecture.ToString(),
            cpu,
            Environment.ProcessorCount,
            memory.TotalPhysical,
            memory.AvailablePhysical,
            GetFixedDrivesCached(),
            Environment.TickCount64 / 1000,
            RuntimeInformation.FrameworkDescription,
            DateTimeOffset.UtcNow,
            CurrentSessionId);
    }

    // The installed-software parts of an issue report, read once per process.
    private readonly Lazy<(string Os, string Cpu)> _osAndCpu = new(() =>
        (WindowsOsInfo.GetCommercialDescription(), GetCpuModel()));

    /// <summary>
    /// Example: a list taken at tick 100000 is returned up to tick 129999 (29999 ms is less than
    /// 30000). From tick 130000 it is read again and the new tick is stored. Every caller in one
    /// window gets the same list instance.
    /// </summary>
    public IReadOnlyList<DriveInfoDto> GetFixedDrivesCached()
    {
        lock (_fixedDrivesGate)
        {
            if (_fixedDrives is { } cached && Environment.TickCount64 - cached.TakenAtTick < FixedDrivesFreshFor.TotalMilliseconds)
                return cached.Drives;
            var fresh = GetFixedDrives();
            _fixedDrives = (fresh, Environment.TickCount64);
            return fresh;
        }
    }

    private IReadOnlyList<DriveInfoDto> GetFixedDrives()
    {
        var drives = new List<DriveInfoDto>();

        foreach (var drive in ListDrives())
        {
            try
            {
                // Removable, network and optical drives and drives that are not ready are left
                // out. Reading the properties below can still throw; the catches turn that into a
                // skipped drive instead of a failed report.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }

                // Math.Max clamps a negative size to 0 before the ulong cast, so the value cannot
                // wrap to a huge number.
                drives.Add(new DriveInfoDto(
                    drive.Name,
                    drive.DriveType.ToString(),
                    drive.DriveFormat,
                    (ulong)Math.Max(0, drive.TotalSize),
                    (ulong)Math.Max(0, drive.AvailableFreeSpace),
                    CloudProviderOf(drive)));
            }
            catch (IOException)
            {
                // Drive may have been removed between enumeration and info read.
            }
            catch (UnauthorizedAccessException)
            {
                // Skip drives the process cannot inspect.
            }
        }

        return drives;
    }

    private IReadOnlyList<DriveInfoDto> GetDrives()
    {
        // Unlike GetFixedDrives, this keeps ready drives of every type.
        return ListDrives()
            .Where(drive => drive.IsReady)
            .Select(drive => new DriveInfoDto(
                drive.Name,
                drive.DriveType.ToString(),
                drive.DriveFormat,
                (ulong)Math.Max(0, drive.TotalSize),
                (ulong)Math.Max(0, drive.AvailableFreeSpace),
                CloudProviderOf(drive)))
            .ToArray();
    }

    // On macOS only the root volume and the volumes mounted under /Volumes are listed.
    internal static IEnumerable<DriveInfo> ListDrives()
    {
        if (!OperatingSystem.IsMacOS()) return DriveInfo.GetDrives();
        // Example: "/" and "/Volumes/Backup" are kept; mounts such as "/dev" match neither rule
        // and are dropped.
        return DriveInfo.GetDrives().Where(d => d.Name == "/" || d.Name.StartsWith("/Volumes/", StringComparison.Ordinal));
    }

    // The user-visible name of a drive. On macOS a volume is named by its mount
    // folder; the boot volume "/" is named by the /Volumes entry that links to it.
    internal static string? VolumeLabel(DriveInfo drive)
    {
        if (OperatingSystem.IsMacOS())
        {
            // Example: "/Volumes/Data/" trims to "/Volumes/Data" and yields "Data".
            if (drive.Name != "/") return Path.GetFileName(drive.Name.TrimEnd('/'));
            try
            {
                // Only a /Volumes entry whose link target is exactly "/" names the boot volume; if
                // none matches, the result is null.
                return Directory.EnumerateFileSystemEntries("/Volumes")
                    .Select(e => new FileInfo(e))
                    .FirstOrDefault(e => e.LinkTarget == "/")?.Name;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
        // On Windows and other systems, a blank or whitespace label becomes null, so callers see a
        // single "no label" value.
        return string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
    }

    /// <summary>
    /// Windows keys a volume by its upper-cased drive letter, so "c:\" becomes "C"; the name
    /// therefore needs at least one character. Elsewhere the full mount path is the key.
    /// </summary>
    public static string VolumeKey(string driveName)
        => OperatingSystem.IsWindows()
            ? driveName.Substring(0, 1).ToUpperInvariant()
            : driveName;

    /// <summary>
    /// A drive is looked up only when it is fixed and a detector was given.
    /// </summary>
    private string? CloudProviderOf(DriveInfo drive) =>
        _cloud is null || drive.DriveType != DriveType.Fixed
            ? null
            : _cloud.DriveProvider(drive.Name);

    /// <summary>
    /// Runs once, from the static initializer of CurrentSessionId.
    /// </summary>
    private static int ReadCurrentSessionId()
    {
        if (OperatingSystem.IsMacOS())
            return (int)getuid();
        // On Windows and every other non-macOS system, the result is this process's session id.
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return process.SessionId;
    }

    [DllImport("libSystem.dylib")]
    private static extern uint getuid();

    private static class NativeMemoryStatus
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

        internal static MemorySnapshot Read()
        {
            if (OperatingSystem.IsMacOS())
            {
                var (total, available) = MacHost.Memory();
                return new MemorySnapshot(total, available);
            }
            // dwLength must hold the structure size before the call; GlobalMemoryStatusEx checks
            // it against the layout it fills.
            var status = new MemoryStatusEx
            {
                dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>(),
            };

            // The IsWindows test runs first, so kernel32 is never called on a system that lacks
            // it.
            if (!OperatingSystem.IsWindows() || !GlobalMemoryStatusEx(ref status))
            {
                // On failure, or on a system with neither call, both values are 0 rather than an
                // exception, so callers see zero memory, not an error.
                return new MemorySnapshot(0, 0);
            }

            return new MemorySnapshot(status.ullTotalPhys, status.ullAvailPhys);
        }

        /// <summary>
        /// Field order and widths follow MEMORYSTATUSEX. The sequential layout keeps the marshalled
        /// size equal to the value put in dwLength.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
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
    }

    private sealed record MemorySnapshot(ulong TotalPhysical, ulong AvailablePhysical);
}
