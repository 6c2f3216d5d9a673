/*
 * Lists every process on a Windows machine by asking the kernel for its process-information block
 * in one buffer and walking the entries chained inside it. Read owns the buffer: under a lock it
 * allocates, calls, grows and retries, and it remembers the size that worked so later calls
 * usually succeed on the first try. Parse turns each entry into a SystemProcessEntry, copying the
 * image name and counters out before Read frees the buffer. ShortName drops a trailing .exe from
 * each name.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace MelteNo.Core.Services;

/// <summary>The whole machine's processes, in one kernel call. This reads the
/// per-process counters without opening any process, so processes the agent may
/// not open are listed too.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSystemProcessList : ISystemProcessList
{
    private const int SystemProcessInformation = 5;
    /// <summary>
    /// Status returned when the buffer is too small; Read then grows the buffer and retries.
    /// </summary>
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);
    /// <summary>
    /// Upper bound on grow-and-retry rounds per Read, so a list that keeps outgrowing the buffer
    /// ends in an empty result rather than an endless loop.
    /// </summary>
    private const int Attempts = 8;

    private readonly object _gate = new();
    /// <summary>
    /// Buffer size the next Read starts from. It begins at 512 KiB, keeps any grown size, and is
    /// guarded by _gate.
    /// </summary>
    private int _lastSize = 512 * 1024;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int informationClass, IntPtr buffer, int length, out int returnLength);

    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    // SYSTEM_PROCESS_INFORMATION, the 64-bit layout. CreateTime is a FILETIME;
    // UserTime and KernelTime are in 100-ns units.
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_PROCESS_INFORMATION
    {
        /// <summary>
        /// Byte distance from this entry to the next; 0 marks the last entry.
        /// </summary>
        public uint NextEntryOffset;
        public uint NumberOfThreads;
        public long WorkingSetPrivateSize;
        public uint HardFaultCount;
        public uint NumberOfThreadsHighWatermark;
        public ulong CycleTime;
        public long CreateTime;                 // FILETIME, 100-ns since 1601-01-01 UTC
        public long UserTime;
        public long KernelTime;
        public UNICODE_STRING ImageName;
        public int BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
        public uint HandleCount;
        public uint SessionId;
        public nuint UniqueProcessKey;
        public nuint PeakVirtualSize;
        public nuint VirtualSize;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivatePageCount;
        public long ReadOperationCount;
        public long WriteOperationCount;
        public long OtherOperationCount;
        public long ReadTransferCount;          // bytes asked of storage, not pages
        public long WriteTransferCount;
        public long OtherTransferCount;
    }

    /// <summary>
    /// Returns an empty list, not an exception, when the call fails with any other status or still
    /// reports the buffer too small after eight tries.
    /// </summary>
    public IReadOnlyList<SystemProcessEntry> Read()
    {
        lock (_gate)
        {
            int size = _lastSize;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    int status = NtQuerySystemInformation(SystemProcessInformation, buffer, size, out int required);
                    // Growth example: a 524288-byte buffer with 600000 bytes required moves to
                    // max(665536, 1048576) = 1048576 bytes. Doubling keeps the number of rounds
                    // small even if the required size keeps rising.
                    if (status == StatusInfoLengthMismatch) { size = Math.Max(required + 64 * 1024, size * 2); continue; }
                    if (status != 0) return Array.Empty<SystemProcessEntry>();
                    _lastSize = size;
                    return Parse(buffer);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            // Keeps the last grown size even after giving up, so the next Read starts larger.
            _lastSize = size;
            return Array.Empty<SystemProcessEntry>();
        }
    }

    private static IReadOnlyList<SystemProcessEntry> Parse(IntPtr buffer)
    {
        var result = new List<SystemProcessEntry>(256);
        long offset = 0;
        while (true)
        {
            // Each entry is copied out of the unmanaged buffer at the running offset. The checked
            // cast makes an offset beyond int range throw rather than wrap.
            var info = Marshal.PtrToStructure<SYSTEM_PROCESS_INFORMATION>(IntPtr.Add(buffer, checked((int)offset)));
            int pid = checked((int)info.UniqueProcessId.ToInt64());
            if (pid != 0) // the idle entry carries no image name; it is not a process a user runs
            {
                // Length counts bytes of UTF-16, so halving it gives the character count. A null
                // buffer or zero length gives an empty name.
                string image = info.ImageName.Buffer == IntPtr.Zero || info.ImageName.Length == 0
                    ? string.Empty
                    : Marshal.PtrToStringUni(info.ImageName.Buffer, info.ImageName.Length / 2) ?? string.Empty;
                // Kernel and user time both use 100-ns units, which equal TimeSpan ticks, so their
                // sum converts directly. A zero CreateTime gives no start time, and IoBytes is the
                // sum of bytes read and written.
                result.Add(new SystemProcessEntry(
                    pid,
                    ShortName(image),
                    checked((long)info.WorkingSetSize.ToUInt64()),
                    TimeSpan.FromTicks(info.KernelTime + info.UserTime),
                    info.CreateTime > 0 ? DateTimeOffset.FromFileTime(info.CreateTime).ToUniversalTime() : null,
                    checked((int)info.SessionId),
                    info.ReadTransferCount + info.WriteTransferCount));
            }
            if (info.NextEntryOffset == 0) break;
            // NextEntryOffset is relative to the current entry, so the offsets accumulate.
            offset += info.NextEntryOffset;
        }
        return result;
    }

    // The bare name the v1 table carries (Process.ProcessName stays extension-less).
    private static string ShortName(string imageName)
    {
        // Example: "svchost.exe" becomes "svchost", while "System" keeps its name; the suffix
        // check ignores case.
        if (imageName.Length == 0) return string.Empty;
        return imageName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? imageName[..^4]
            : imageName;
    }
}
