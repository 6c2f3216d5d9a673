using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace MelteNo.Core.Services;

/// <summary>
/// The whole-machine process list through libproc: every pid, then each process's BSD info (name,
/// owner, start time) and resource usage (memory, CPU time, disk I/O). A process that ends between
/// the pid list and its own read is skipped. <c>SessionId</c> is the owner's user id, as
/// SystemInfoService reports it on macOS.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSystemProcessList : ISystemProcessList
{
    private const int ProcPidTbsdInfo = 3;
    private const int ProcBsdInfoSize = 136;
    private const int RusageInfoV2 = 2;
    private const int RusageInfoV2Size = 160;

    [DllImport("libproc.dylib", EntryPoint = "proc_listallpids")]
    private static extern int proc_listallpids(int[]? buffer, int bufferSize);

    [DllImport("libproc.dylib", EntryPoint = "proc_pidinfo")]
    private static extern int proc_pidinfo(int pid, int flavor, ulong arg, byte[] buffer, int bufferSize);

    [DllImport("libproc.dylib", EntryPoint = "proc_pid_rusage")]
    private static extern int proc_pid_rusage(int pid, int flavor, byte[] buffer);

    [DllImport("libSystem.dylib", EntryPoint = "mach_timebase_info")]
    private static extern int mach_timebase_info(out MachTimebaseInfo info);

    /// <summary>mach_timebase_info_data_t; a value tuple can't be marshalled.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MachTimebaseInfo
    {
        public uint Numer;
        public uint Denom;
    }

    /// <summary>rusage times are Mach absolute units; on Apple silicon a unit is not a nanosecond.</summary>
    private static readonly double NanosecondsPerUnit =
        mach_timebase_info(out var timebase) == 0 && timebase.Denom != 0 ? (double)timebase.Numer / timebase.Denom : 1.0;

    public IReadOnlyList<SystemProcessEntry> Read()
    {
        // The first call sizes the list; room for a few more is left for processes that start
        // in between.
        var count = proc_listallpids(null, 0);
        if (count <= 0) return Array.Empty<SystemProcessEntry>();
        var pids = new int[count + 64];
        count = proc_listallpids(pids, pids.Length * sizeof(int));
        if (count <= 0) return Array.Empty<SystemProcessEntry>();

        var result = new List<SystemProcessEntry>(count);
        var bsd = new byte[ProcBsdInfoSize];
        var usage = new byte[RusageInfoV2Size];
        foreach (var pid in pids.AsSpan(0, Math.Min(count, pids.Length)))
        {
            if (pid <= 0) continue;
            if (proc_pidinfo(pid, ProcPidTbsdInfo, 0, bsd, bsd.Length) != ProcBsdInfoSize) continue;
            if (proc_pid_rusage(pid, RusageInfoV2, usage) != 0) continue;
            result.Add(Parse(pid, bsd, usage, NanosecondsPerUnit));
        }
        return result;
    }

    /// <summary>
    /// proc_bsdinfo: uid at 20, the 16-byte comm at 48, the 32-byte name at 64, start seconds and
    /// microseconds at 120 and 128. rusage_info_v2: user and system time at 16 and 24, resident
    /// size at 64, disk bytes read and written at 144 and 152.
    /// </summary>
    internal static SystemProcessEntry Parse(int pid, byte[] bsd, byte[] usage, double nanosecondsPerUnit)
    {
        var name = CString(bsd.AsSpan(64, 32));
        if (name.Length == 0) name = CString(bsd.AsSpan(48, 16));
        var uid = (int)BinaryPrimitives.ReadUInt32LittleEndian(bsd.AsSpan(20));
        var startSeconds = (long)BinaryPrimitives.ReadUInt64LittleEndian(bsd.AsSpan(120));
        var startMicros = (long)BinaryPrimitives.ReadUInt64LittleEndian(bsd.AsSpan(128));
        var cpuUnits = BinaryPrimitives.ReadUInt64LittleEndian(usage.AsSpan(16)) + BinaryPrimitives.ReadUInt64LittleEndian(usage.AsSpan(24));
        var resident = (long)BinaryPrimitives.ReadUInt64LittleEndian(usage.AsSpan(64));
        var ioBytes = (long)(BinaryPrimitives.ReadUInt64LittleEndian(usage.AsSpan(144)) + BinaryPrimitives.ReadUInt64LittleEndian(usage.AsSpan(152)));
        DateTimeOffset? started = startSeconds > 0
            ? DateTimeOffset.FromUnixTimeSeconds(startSeconds).AddTicks(startMicros * 10)
            : null;
        return new SystemProcessEntry(pid, name, resident, TimeSpan.FromTicks((long)(cpuUnits * nanosecondsPerUnit / 100)), started, uid, ioBytes);
    }

    private static string CString(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.IndexOf((byte)0);
        return Encoding.UTF8.GetString(end < 0 ? bytes : bytes[..end]);
    }
}
