using System.Runtime.InteropServices;
using System.Text;

namespace MelteNo.Core.Services;

/// <summary>Windows-only image-path lookup by process id. The kernel's process-id
/// query needs no handle to the process, so it also answers for processes a
/// non-elevated agent cannot open. The device path it returns is mapped to a
/// drive-letter path.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SystemImagePath
{
    private const int SystemProcessIdInformation = 88;
    private const int StatusInfoLengthMismatch = unchecked((int)0xC0000004);

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_PROCESS_ID_INFORMATION
    {
        public nint ProcessId;
        public UNICODE_STRING ImageName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    // The class-88 answer: the image's device path plus its required size.
    // The buffer is raw UTF-16, so the extern needs no CharSet.
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(
        int infoClass, ref SYSTEM_PROCESS_ID_INFORMATION info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    // Maps a drive letter to its device name.
    private static extern uint QueryDosDevice(
        string deviceName, StringBuilder targetPath, int max);

    /// <summary>Full drive-letter path of a process, or null when the kernel will
    /// not answer — an exiting process, pid 0, a protected image, or a device
    /// path under no mapped drive.</summary>
    public static string? Read(int pid)
    {
        if (pid <= 0) return null;
        try
        {
            string? devicePath = ReadDevicePath(pid);
            return string.IsNullOrEmpty(devicePath) ? null : ToDrivePath(devicePath);
        }
        catch { return null; } // a kernel refusal is no path
    }

    private static string? ReadDevicePath(int pid)
    {
        // The kernel takes the capacity as a ushort byte count, so 1024 bytes holds at most 512
        // UTF-16 characters.
        ushort size = 1024;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                var info = new SYSTEM_PROCESS_ID_INFORMATION
                {
                    ProcessId = pid,
                    ImageName = new UNICODE_STRING { Length = 0, MaximumLength = size, Buffer = buffer },
                };
                int status = NtQuerySystemInformation(
                    SystemProcessIdInformation,
                    ref info,
                    Marshal.SizeOf<SYSTEM_PROCESS_ID_INFORMATION>(),
                    out _);
                // On a length mismatch the kernel writes the size it needs into MaximumLength;
                // retrying only when that is larger than the current size keeps the loop from
                // repeating a request that cannot grow.
                if (status == StatusInfoLengthMismatch && info.ImageName.MaximumLength > size)
                {
                    size = info.ImageName.MaximumLength; // grow the buffer to the required size and retry
                    continue;
                }
                if (status != 0 || info.ImageName.Length == 0) return null;
                // Length counts bytes, not characters, and the buffer carries no terminating null,
                // so it is halved and read with an explicit count.
                return Marshal.PtrToStringUni(buffer, info.ImageName.Length / 2);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Three attempts all failing, which can happen if the name keeps growing between calls, is
        // treated like a refusal.
        return null;
    }

    // The device -> drive mapping, cached and re-read when a path matches no
    // cached drive (a drive mapped since the last read). A caller -- the test --
    // may pass its own list.
    private static readonly object Gate = new();
    private static KeyValuePair<string, string>[] _drives = Array.Empty<KeyValuePair<string, string>>();

    /// <summary>Map a device path to its drive path. The device name must be
    /// followed by a path separator. Null when no mapped drive holds the device.</summary>
    internal static string? ToDrivePath(
        string devicePath,
        IReadOnlyList<KeyValuePair<string, string>>? drives = null)
    {
        if (drives is not null) return Translate(devicePath, drives);
        // The cache is read without the lock; the whole array is swapped at once, so a reader sees
        // either the old list or the new one.
        string? fromCache = Translate(devicePath, Volatile.Read(ref _drives));
        if (fromCache is not null) return fromCache;
        // A miss re-reads every drive; a path that matches no drive therefore costs a fresh read
        // on every call.
        lock (Gate) _drives = ReadDrives(); // a drive mapped since the last read
        return Translate(devicePath, _drives);
    }

    private static string? Translate(
        string devicePath,
        IReadOnlyList<KeyValuePair<string, string>> drives)
    {
        foreach (var (device, root) in drives)
        {
            // The separator check stops "\Device\HarddiskVolume1" from matching a path on
            // "\Device\HarddiskVolume10".
            if (devicePath.Length > device.Length
                && devicePath[device.Length] == '\\'
                && devicePath.StartsWith(device, StringComparison.OrdinalIgnoreCase))
                return root + devicePath[device.Length..];
        }
        return null;
    }

    // device name ("\Device\HarddiskVolume2") -> root ("C:").
    private static KeyValuePair<string, string>[] ReadDrives()
    {
        var drives = new List<KeyValuePair<string, string>>();
        var target = new StringBuilder(1024);
        foreach (string root in Environment.GetLogicalDrives())
        {
            // "C:\" becomes "C:", the form the device lookup takes and the form joined to the rest
            // of the path.
            string letter = root.TrimEnd('\\');
            target.Clear();
            // A letter with no device name, where the call returns 0, is left out of the map.
            if (QueryDosDevice(letter, target, target.Capacity) > 0)
                drives.Add(new KeyValuePair<string, string>(target.ToString(), letter));
        }
        return drives.ToArray();
    }
}
