using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

/// <summary>
/// The commercial name of the running OS: "Windows 11 Pro 24H2 (build 26100.2605)" rather than the
/// runtime's "Microsoft Windows 10.0.26100". Windows 11 still writes "Windows 10" into ProductName,
/// so the build number decides the major name. On macOS it is MacHost's description.
/// </summary>
public static class WindowsOsInfo
{
    /// <summary>The first Windows 11 build.</summary>
    private const int Windows11Build = 22000;

    public static string GetCommercialDescription()
    {
        if (OperatingSystem.IsMacOS())
            return MacHost.OsDescription();
        if (!OperatingSystem.IsWindows())
            return RuntimeInformation.OSDescription;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return Describe(
                key?.GetValue("ProductName") as string,
                key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string,
                key?.GetValue("CurrentBuildNumber") as string,
                key?.GetValue("UBR") is int ubr ? ubr : null)
                ?? RuntimeInformation.OSDescription;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return RuntimeInformation.OSDescription;
        }
    }

    /// <summary>Null when the registry holds no product name.</summary>
    internal static string? Describe(string? productName, string? displayVersion, string? build, int? ubr)
    {
        if (string.IsNullOrWhiteSpace(productName))
            return null;
        var name = productName.Trim();
        if (int.TryParse(build, out var buildNumber) && buildNumber >= Windows11Build)
            name = name.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(displayVersion))
            name += $" {displayVersion.Trim()}";
        if (!string.IsNullOrWhiteSpace(build))
            name += ubr is { } revision ? $" (build {build}.{revision})" : $" (build {build})";
        return name;
    }
}
