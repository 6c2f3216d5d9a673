using System.Management;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Defender's own status as read from <c>MSFT_MpComputerStatus</c>, before mapping. Each switch is
/// null when the provider did not report it (older builds lack IsTamperProtected).
/// </summary>
public sealed record RawDefenderStatus(
    bool Available,
    bool? RealTimeProtectionEnabled,
    bool? AntivirusEnabled,
    bool? AntispywareEnabled,
    bool? ServiceEnabled,
    bool? TamperProtected,
    string? ProductVersion,
    DateTimeOffset? SignatureLastUpdated,
    DateTimeOffset? QuickScanEndTime,
    DateTimeOffset? FullScanEndTime,
    string? Error);

/// <summary>
/// Reads Microsoft Defender's status from its WMI provider. Read-only: a query, never a method call.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsDefenderStatusReader
{
    /// <summary>Reads the status on the thread pool.</summary>
    public static Task<RawDefenderStatus> ReadAsync(CancellationToken cancellationToken)
        => Task.Run(Read, cancellationToken);

    private static RawDefenderStatus Read()
    {
        try
        {
            // SELECT * rather than a column list: a column the build lacks would fail the whole
            // query, while a missing property only reads as null below.
            using var searcher = WindowsThreatDetectionReader.DefenderSearcher("SELECT * FROM MSFT_MpComputerStatus");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    return new RawDefenderStatus(
                        Available: true,
                        RealTimeProtectionEnabled: Property(item, "RealTimeProtectionEnabled") as bool?,
                        AntivirusEnabled: Property(item, "AntivirusEnabled") as bool?,
                        AntispywareEnabled: Property(item, "AntispywareEnabled") as bool?,
                        ServiceEnabled: Property(item, "AMServiceEnabled") as bool?,
                        TamperProtected: Property(item, "IsTamperProtected") as bool?,
                        ProductVersion: Property(item, "AMProductVersion")?.ToString(),
                        SignatureLastUpdated: WindowsThreatDetectionReader.ToDateTime(Property(item, "AntivirusSignatureLastUpdated")),
                        QuickScanEndTime: WindowsThreatDetectionReader.ToDateTime(Property(item, "QuickScanEndTime")),
                        FullScanEndTime: WindowsThreatDetectionReader.ToDateTime(Property(item, "FullScanEndTime")),
                        Error: null);
                }
            }

            return Unread("MSFT_MpComputerStatus returned no instance.");
        }
        catch (Exception exception)
        {
            // The provider is absent when Defender is removed or replaced by another antivirus.
            return Unread(exception.Message);
        }
    }

    private static RawDefenderStatus Unread(string error)
        => new(false, null, null, null, null, null, null, null, null, null, error);

    private static object? Property(ManagementBaseObject item, string name)
    {
        try
        {
            return item[name];
        }
        catch (ManagementException)
        {
            return null;
        }
    }
}
