using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>Windows: the user's temp folder, and the recycle bin of every drive through the shell
/// (SHQueryRecycleBin / SHEmptyRecycleBin).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsOptimizationFileSystem : OptimizationFileSystem
{
    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;

    // Natural alignment, as shellapi.h declares it for 64-bit Windows (cbSize padded to 8 bytes).
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? rootPath, uint flags);

    /// <summary>The HRESULT; 0 means the bins were emptied. No dialog, progress or sound, since
    /// the agent has no window to show them in.</summary>
    public override int EmptyRecycleBin() =>
        SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);

    /// <summary>A null root path sums the bins of all drives; null when the shell refuses.</summary>
    public override (long ItemCount, long TotalBytes)? GetRecycleBinInfo()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(null, ref info) == 0 ? (info.i64NumItems, info.i64Size) : null;
    }
}
