namespace MelteNo.Core.Services;

/// <summary>
/// One five-second-slot sample of one process.
/// </summary>
/// <param name="SlotStartUnixSeconds">The first second of the five-second slot, floored.</param>
/// <param name="Name">Process name.</param>
/// <param name="CpuPercent">CPU over the slot, in percent.</param>
/// <param name="MemoryMb">Working set, MiB.</param>
/// <param name="PeakMemoryMb">Highest working set across the slot, MiB.</param>
public readonly record struct ProcessSlot(
    long SlotStartUnixSeconds,
    string Name,
    double CpuPercent,
    double MemoryMb,
    double PeakMemoryMb);
