namespace MelteNo.Core.Models;

/// <summary>
/// Historical process data for one process name.
/// </summary>
public sealed record ProcessHistoryEntryDto(
    string Name,
    IReadOnlyList<int> Pids,
    IReadOnlyList<double> CpuPercentHistory,
    IReadOnlyList<long> MemoryBytesHistory,
    double PeakCpuPercent,
    double AverageCpuPercent,
    long PeakMemoryBytes);
