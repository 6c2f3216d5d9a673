namespace MelteNo.Core.Models;

/// <summary>
/// Historical performance series returned to the frontend.
/// </summary>
public sealed record PerformanceHistoryDto(
    bool Available,
    int IntervalSeconds,
    int WindowSeconds,
    IReadOnlyList<long> Timestamps,
    IReadOnlyList<double?> CpuPercent,
    IReadOnlyList<double?> MemoryPercent,
    IReadOnlyList<double?> DownloadMbps,
    IReadOnlyList<double?> UploadMbps);
