namespace MelteNo.Core.Services;

/// <summary>
/// One process as a snapshot sees it: the executable name and this minute's CPU and memory.
/// </summary>
/// <param name="Name">The process name.</param>
/// <param name="CpuPercent">CPU usage in percent this minute.</param>
/// <param name="MemoryMb">Working set in MB this minute.</param>
/// <param name="PeakMemoryMb">The process's peak memory in MB.</param>
public readonly record struct ProcessSample(
    string Name,
    double CpuPercent,
    double MemoryMb,
    double PeakMemoryMb);
