namespace MelteNo.Core.Models;

/// <summary>
/// Immutable snapshot of one process at one sampling tick.
/// </summary>
public sealed record RawProcessSample(int Pid, DateTimeOffset StartTime, string Name, TimeSpan CpuTime, long WorkingSetBytes);

/// <summary>
/// Per-process resource summary with average usage and peak memory.
/// </summary>
public readonly record struct ProcessSummary(string Name, double AverageCpuPercent, double AverageMemoryBytes, long PeakMemoryBytes);
