using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Runs the macOS tools that report each protection and keeps their output for
/// <see cref="SecurityPostureNormalizationCore"/>. Read-only: status queries only.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacPostureReader
{
    private const string XProtectPlist = "/Library/Apple/System/Library/CoreServices/XProtect.bundle/Contents/Info.plist";

    public static MacPostureOutputs Read()
    {
        // defaults takes the plist path without its extension; a failed read's message is on stderr.
        var xprotectVersion = Run("/usr/bin/defaults", ["read", XProtectPlist[..^".plist".Length], "CFBundleShortVersionString"], standardOutputOnly: true)?.Trim();
        DateTimeOffset? xprotectUpdated = File.Exists(XProtectPlist)
            ? new DateTimeOffset(File.GetLastWriteTimeUtc(XProtectPlist), TimeSpan.Zero)
            : null;

        return new MacPostureOutputs(
            FileVault: Run("/usr/bin/fdesetup", "status"),
            Gatekeeper: Run("/usr/sbin/spctl", "--status"),
            SystemIntegrity: Run("/usr/bin/csrutil", "status"),
            Firewall: Run("/usr/libexec/ApplicationFirewall/socketfilterfw", "--getglobalstate"),
            XProtectVersion: string.IsNullOrEmpty(xprotectVersion) ? null : xprotectVersion,
            XProtectUpdated: xprotectUpdated);
    }

    private static string? Run(string file, params string[] arguments) => Run(file, arguments, standardOutputOnly: false);

    /// <summary>The tool's output (spctl writes its answer to stderr, so it is kept unless
    /// <paramref name="standardOutputOnly"/>), or null when it could not be run or hung.</summary>
    internal static string? Run(string file, string[] arguments, bool standardOutputOnly)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null) return null;
            // Both pipes drain before the wait, so a full pipe cannot stall the tool.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(TimeSpan.FromSeconds(5))) { process.Kill(); return null; }
            var text = standardOutputOnly ? output.Result : output.Result + error.Result;
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }
}
