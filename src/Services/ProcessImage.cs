using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace MelteNo.Core.Services;

/// <summary>
/// Per-process executable path and owner, read where the OS permits it.
/// Windows: QueryFullProcessImageName and OpenProcessToken, which need only
/// limited access and so succeed where the full OpenProcess fails. macOS:
/// proc_pidpath. Elsewhere both stay null - /proc/PID/exe is unreadable from
/// another user's process.
/// </summary>
public static class ProcessImage
{
    [DllImport("libproc", SetLastError = true)]
    private static extern int proc_pidpath(int pid, byte[] buffer, uint bufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint handle, uint flags, StringBuilder text,
        ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    // PROCESS_QUERY_LIMITED_INFORMATION (not the full QUERY_INFORMATION): it
    // still succeeds for many processes whose full query access is refused.
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;

    public static (string? ImagePath, string? Owner) Read(int pid)
    {
        if (OperatingSystem.IsMacOS())
        {
            return (MacProcessPath(pid), null);
        }

        if (!OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        // The handle is not inheritable, and every successful open is paired with a CloseHandle
        // below.
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);

        // Protected processes (lsass, csrss, antimalware) refuse even the
        // limited handle; their path comes from the system-wide lookup and
        // the owner stays unknown.
        if (handle == IntPtr.Zero)
        {
            // This fallback does not need a process handle, so it can still produce a path here.
            return (SystemImagePath.Read(pid), null);
        }

        try
        {
            return (ReadImagePath(handle), ReadOwner(handle));
        }
        finally
        {
            // This runs even if a read throws. ReadOwner closes its own token, so only the process
            // handle is closed here.
            CloseHandle(handle);
        }
    }

    /// <summary>The executable path alone, without opening the process token.</summary>
    public static string? ReadPath(int pid)
    {
        if (OperatingSystem.IsMacOS())
        {
            return MacProcessPath(pid);
        }

        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);

        if (handle == IntPtr.Zero)
        {
            // This uses the same fallback as Read when the limited handle is refused.
            return SystemImagePath.Read(pid);
        }

        try
        {
            return ReadImagePath(handle);
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    // macOS: proc_pidpath fills a caller buffer because the path can exceed
    // any fixed size, and its total write is the path's byte length.
    // PROC_PIDPATHINFO_MAXSIZE is four times MAXPATHLEN, which PATH_MAX ties
    // to 1024.
    private static string? MacProcessPath(int pid)
    {
        // Pid 0 and negative pids are never looked up and always give a null path.
        if (pid <= 0)
        {
            return null;
        }

        // Only the returned byte count is decoded, because the buffer is not cleared past the
        // path. A result of zero or less means the call failed, for example because the process
        // has exited or access was refused.
        var buffer = new byte[4 * 1024];

        var length = proc_pidpath(pid, buffer, (uint)buffer.Length);

        return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
    }

    private static string? ReadImagePath(IntPtr handle)
    {
        try
        {
            // size goes in as the buffer capacity in characters and comes back as the number of
            // characters written.
            var size = 1024;
            var text = new StringBuilder(size);

            // PROCESS_NAME_WIN32 (0): the real path, not the \Device\ form.
            return QueryFullProcessImageName(handle, 0, text, ref size) ? text.ToString() : null;
        }
        catch
        {
            return null;
        }
    }

    // Windows only. WindowsIdentity is Windows-specific in the framework - on
    // Linux and macOS it throws PlatformNotSupportedException rather than
    // returning null, which is why this sits behind Read()'s Windows guard
    // instead of being called directly.
    [SupportedOSPlatform("windows")]
    private static string? ReadOwner(IntPtr processHandle)
    {
        // If the token is refused, the owner is null while the path read alongside it may still be
        // present.
        if (!OpenProcessToken(processHandle, TOKEN_QUERY, out var token))
        {
            return null;
        }

        try
        {
            // The identity is disposed here, but the token handle is closed separately in the
            // finally block.
            using var identity = new WindowsIdentity(token);
            return identity.Name;
        }
        catch
        {
            return null;
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
