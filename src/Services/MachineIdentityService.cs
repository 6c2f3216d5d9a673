using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

public sealed class MachineIdentityService
{
    /// <summary>
    /// The assembly's informational version.
    /// </summary>
    public string CoreVersion { get; } = ReadCoreVersion();

    private readonly Lazy<string> _fingerprint;

    public MachineIdentityService(string? appVersion = null)
    {
        // Lazy defers the registry or ioreg read until the fingerprint is first used, and computes
        // it only once.
        _fingerprint = new Lazy<string>(ComputeFingerprint);
        AppVersion = NormalizeAppVersion(appVersion);
    }

    public const int MaximumAppVersionLength = 64;

    /// <summary>
    /// The desktop application's release, as the caller states it.
    /// Blank or overlong values yield null.
    /// </summary>
    public static string? NormalizeAppVersion(string? value)
    {
        var trimmed = value?.Trim();
        // The trim happens before the length check, so surrounding whitespace does not count
        // toward the 64-character limit; whitespace-only input yields null.
        return trimmed is { Length: > 0 and var length } && length <= MaximumAppVersionLength
            ? trimmed : null;
    }

    public string? AppVersion { get; }

    // Stable per-machine hash. Empty on a Mac whose platform UUID
    // cannot be read.
    public string Fingerprint => _fingerprint.Value;

    public string MachineName => Environment.MachineName;

    // Names the actual build. RuntimeInformation.OSDescription on Windows
    // reports "Microsoft Windows 10.0.26200" here - commercially wrong
    // (26200 is Windows 11) and useless to the portal's drift checker.
    public string OsDescription => WindowsOsInfo.GetCommercialDescription();

    /// <summary>
    /// The running assembly's informational version, trimmed of SourceLink's
    /// commit hash; falls back to the assembly version.
    /// </summary>
    internal static string ReadCoreVersion()
    {
        var assembly = typeof(MachineIdentityService).Assembly;
        var informational = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        // Only three version parts are kept to match the informational form; with no version at
        // all, "0.0.0" is returned.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static string ComputeFingerprint()
    {
        if (OperatingSystem.IsMacOS())
        {
            // Never MachineName: an unreadable UUID is empty, not a guess.
            var uuid = ReadPlatformUuid();
            return uuid is null ? "" : Hash(uuid);
        }
        // Windows MachineGuid, hashed so the portal stores a fingerprint
        // rather than the raw OS identifier.
        return Hash(ReadMachineGuid() ?? Environment.MachineName);
    }

    private static string Hash(string seed) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();

    /// <summary>
    /// The platform UUID macOS reports through ioreg, the closest a Mac
    /// offers to the Windows MachineGuid.
    /// </summary>
    internal static string? ReadPlatformUuid(Func<string?>? ioreg = null)
    {
        var output = (ioreg ?? RunIoreg)();
        if (output is null) return null;

        var match = System.Text.RegularExpressions.Regex.Match(
            output, """
                "IOPlatformUUID" = "([0-9A-Fa-f-]{36})"
                """);
        // The UUID is upper-cased so case differences in the output cannot change the hash.
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    private static string? RunIoreg()
    {
        // 10s is generous for a read that returns in milliseconds.
        try
        {
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg",
                    "-rd1 -c IOPlatformExpertDevice")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                });
            if (process is null) return null;
            var reading = process.StandardOutput.ReadToEndAsync();
            // Unlike the hardware probe, a timed-out ioreg is not killed; only null is returned.
            return process.WaitForExit(TimeSpan.FromSeconds(10))
                ? reading.GetAwaiter().GetResult()
                : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.IO.IOException)
        {
            return null;
        }
    }

    private static string? ReadMachineGuid()
    {
        // Non-Windows systems have no registry, so the call is never attempted there.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch { return null; }
    }
}
