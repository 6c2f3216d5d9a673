/*
 * Declares immutable records that carry network and system monitoring data: one active connection
 * with its risk and catalog details, and one timed performance sample. The sample record also has
 * a factory for a placeholder with no data.
 */
namespace MelteNo.Core.Models;

/// <summary>
/// Record equality compares each member, but ServiceNames is a list, so two connections are equal
/// only if they share the same list instance. The optional trailing members default to null,
/// meaning "not known".
/// </summary>
public sealed record NetworkConnectionDto(
    string Id,
    string LocalAddress,
    string RemoteAddress,
    string RemoteHost,
    string Scope,
    string Protocol,
    string Status,
    string Process,
    int Pid,
    string RiskLevel,
    string? RiskReason = null,
    string? Country = null,
    string? CatalogId = null,
    string? CatalogName = null,
    bool? IsWindows = null,
    IReadOnlyList<string>? ServiceNames = null,
    bool? Verified = null);

/// <summary>
/// Each figure is meaningful only when Available, or CpuAvailable for CPU values, is true.
/// </summary>
public sealed record PerformanceSampleDto(
    bool Available,
    double DownloadMbps,
    double UploadMbps,
    double LatencyMs,
    long PacketsInPerSec,
    long PacketsOutPerSec,
    bool CpuAvailable,
    double CpuUsagePercent,
    IReadOnlyList<double> CpuHistory,
    bool CpuSustainedHighUsage,
    double CpuSustainedAveragePercent,
    int CpuSustainedSampleCount,
    double MemoryUsedPercent,
    IReadOnlyList<double> MemoryHistory,
    IReadOnlyList<double> DownloadHistory,
    IReadOnlyList<double> UploadHistory,
    IReadOnlyList<DiskIoDto> Disks,
    DateTimeOffset CollectedAt)
{
    /// <summary>
    /// Histories and disks are empty arrays rather than null, so readers can iterate them without
    /// checks. CollectedAt is stamped at call time, so two Empty() results are never equal.
    /// </summary>
    public static PerformanceSampleDto Empty()
        => new(
            Available: false,
            DownloadMbps: 0d,
            UploadMbps: 0d,
            LatencyMs: 0d,
            PacketsInPerSec: 0,
            PacketsOutPerSec: 0,
            CpuAvailable: false,
            CpuUsagePercent: 0d,
            CpuHistory: Array.Empty<double>(),
            CpuSustainedHighUsage: false,
            CpuSustainedAveragePercent: 0d,
            CpuSustainedSampleCount: 0,
            MemoryUsedPercent: 0d,
            MemoryHistory: Array.Empty<double>(),
            DownloadHistory: Array.Empty<double>(),
            UploadHistory: Array.Empty<double>(),
            Disks: Array.Empty<DiskIoDto>(),
            CollectedAt: DateTimeOffset.UtcNow);
}
