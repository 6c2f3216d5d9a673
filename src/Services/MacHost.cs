using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace MelteNo.Core.Services;

/// <summary>
/// Asks the kernel about this machine via <c>sysctl</c> and <c>host_statistics64</c>
/// directly, because macOS declares none of the counters behind <see cref="System.Diagnostics.PerformanceCounter"/>.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacHost
{
    /// <summary>
    /// Flavor and count constants for the Mach host queries; each count is in integer_t units,
    /// matching what the kernel expects in the in/out count.
    /// </summary>
    private const int HostVmInfo64 = 4;
    private const int HostVmInfo64Count = 38; // sizeof(vm_statistics64) / sizeof(integer_t)
    private const int SpeculativeCountIndex = 23; // offset of speculative_count, in 32-bit load units

    private const int HostCpuLoadInfo = 3;
    private const int HostCpuLoadInfoCount = 4; // CPU_STATE_MAX
    // user, system, idle and nice, in that order. Nice is time spent in niced processes and is not
    // idle, so folding it into idle would report a loaded machine as idle.

    [DllImport("libSystem.dylib", EntryPoint = "sysctlbyname")]
    private static extern int sysctlbyname(string name, byte[] oldp, ref nuint oldlenp, IntPtr newp, nuint newlen);

    [DllImport("libSystem.dylib", EntryPoint = "mach_host_self")]
    private static extern uint mach_host_self();

    [DllImport("libSystem.dylib", EntryPoint = "host_statistics")]
    private static extern int host_statistics(uint host, int flavor, int[] info, ref int count);

    [DllImport("libSystem.dylib", EntryPoint = "host_statistics64")]
    private static extern int host_statistics64(uint host, int flavor, int[] info, ref int count);

    public static string OsDescription()
    {
        var version = SysctlString("kern.osproductversion");
        var build = SysctlString("kern.osversion");

        // If the product version cannot be read, the runtime's own description is used instead;
        // the build is only appended when it was also read.
        return string.IsNullOrEmpty(version)
            ? RuntimeInformation.OSDescription
            : string.IsNullOrEmpty(build) ? $"macOS {version}" : $"macOS {version} ({build})";
    }

    public static string CpuModel() => SysctlString("machdep.cpu.brand_string");

    /// <summary>Total and available RAM, where available is free, inactive and speculative pages together.</summary>
    public static (ulong TotalBytes, ulong AvailableBytes) Memory()
    {
        var total = SysctlUInt64("hw.memsize") ?? 0;
        if (total == 0)
        {
            return (0, 0);
        }

        // The count is in/out: it goes in as the buffer size and the kernel writes back how many
        // integers it filled.
        var count = HostVmInfo64Count;
        var info = new int[HostVmInfo64Count];
        if (host_statistics64(mach_host_self(), HostVmInfo64, info, ref count) != 0)
        {
            // No page figures, but the known total is still worth trending.
            return (total, 0);
        }

        // If the page size cannot be read, 4096 bytes is assumed.
        var pageSize = SysctlUInt64("hw.pagesize") ?? 4096;
        // The page counters are unsigned 32-bit. Casting through uint stops a count above 2^31
        // from sign-extending into a huge ulong.
        ulong free = (uint)info[0];
        ulong inactive = (uint)info[2];
        ulong speculative = (uint)info[SpeculativeCountIndex];
        // For example, 60,000 free, 30,000 inactive and 10,000 speculative pages of 16,384 bytes
        // come to 1,638,400,000 bytes.
        var available = (free + inactive + speculative) * pageSize;

        // The total is the upper bound on what is reported as available.
        return (total, Math.Min(total, available));
    }

    /// <summary>How busy the cores have been, as cumulative busy and total ticks.</summary>
    public static (ulong Busy, ulong Total)? CpuTicks()
    {
        // The kernel writes CPU_STATE_MAX counters, so the buffer is sized from that count.
        var count = HostCpuLoadInfoCount;
        var info = new int[HostCpuLoadInfoCount];
        if (host_statistics(mach_host_self(), HostCpuLoadInfo, info, ref count) != 0)
        {
            return null;
        }

        ulong user = (uint)info[0];
        ulong system = (uint)info[1];
        ulong idle = (uint)info[2];
        ulong nice = (uint)info[3];
        // Nice counts as busy, for the reason given beside the constants.
        var busy = user + system + nice;

        // For example, user 300, system 100, nice 50 and idle 550 give (450, 1000), which is 45%
        // busy.
        return (busy, busy + idle);
    }

    public static string? SysctlString(string name)
    {
        nuint length = 0;
        // A call with no buffer only asks for the size. A failure or a zero size yields null.
        if (sysctlbyname(name, null!, ref length, 0, 0) != 0 || length == 0)
        {
            return null;
        }

        // The second call may shorten the length, so only the returned length is trusted below.
        var buffer = new byte[(int)length];
        if (sysctlbyname(name, buffer, ref length, 0, 0) != 0)
        {
            return null;
        }

        // Counted strings come back with their terminator inside the length.
        var terminator = Array.IndexOf(buffer, (byte)0);
        // If there is no terminator, the whole returned length is decoded.
        var text = Encoding.UTF8.GetString(buffer, 0, terminator < 0 ? (int)length : terminator);

        return text.Trim();
    }

    public static ulong? SysctlUInt64(string name)
    {
        // Values wider than 8 bytes do not fit this buffer, so the call fails and null is
        // returned.
        var buffer = new byte[8];
        nuint length = 8;
        if (sysctlbyname(name, buffer, ref length, 0, 0) != 0)
        {
            return null;
        }

        // Some values are 32-bit and some 64-bit; the returned length says which.
        return length switch
        {
            4 => BitConverter.ToUInt32(buffer),
            8 => BitConverter.ToUInt64(buffer),
            _ => null,
        };
    }
}
