using System.Runtime.Versioning;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Reads hardware sensors on macOS. Only the overall CPU load is available,
/// taken from the kernel's tick counters.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacHardwareSensors : IHardwareSensors
{
    private readonly object _gate = new();
    /// <summary>
    /// The first sample is taken at construction, so the first read can already produce a value if
    /// ticks advanced since.
    /// </summary>
    private (ulong Busy, ulong Total)? _last = MacHost.CpuTicks();

    /// <summary>Overall CPU load from the kernel's tick counters, null on the first sample</summary>
    private double? ReadLoad()
    {
        // Swapping the stored sample and computing from it must happen together, or two callers
        // could share or skip an interval.
        lock (_gate)
        {
            (ulong Busy, ulong Total)? current = MacHost.CpuTicks();
            (ulong Busy, ulong Total)? previous = _last;
            _last = current;
            // Equal totals would divide by zero, and a smaller total means the counters went back,
            // so neither yields a reading.
            if (previous is not { } old || current is not { } now || now.Total <= old.Total)
            {
                return null;
            }
            return Math.Round(Math.Clamp((double)(now.Busy - old.Busy) / (now.Total - old.Total) * 100, 0, 100), 1);
        }
    }

    /// <summary>The overall-load sample, null until the kernel has a second tick reading</summary>
    public CpuSensorsDto GetCpuSensors()
    {
        // Each call consumes a tick sample, so calling both getters splits one interval between
        // them.
        double? load = ReadLoad();
        return new CpuSensorsDto(load.HasValue, null, load, DateTimeOffset.UtcNow);
    }

    /// <summary>The overall-load sample over a board and drive list macOS has no source for</summary>
    public HardwareSensorsDto GetSensors()
    {
        // Only the CPU figure has a source; board, GPU and drive slots stay null or empty.
        double? load = ReadLoad();
        // Drive health rides along the hardware profile rather than sensor reads.
        return new HardwareSensorsDto(
            Available: load.HasValue,
            null,
            null,
            load,
            null,
            [],
            StorageProviderAvailable: false,
            "Drive health is read with the hardware profile on macOS.",
            DateTimeOffset.UtcNow);
    }
}
