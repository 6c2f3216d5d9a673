// STAND-IN, not part of the agent: CPU load and clock from /proc/stat and /proc/cpuinfo (or
// cpufreq), in place of the macOS tick counters, for the stand-in platform. Like the macOS sensors, the load is the busy
// share of the ticks between two reads, so the first read has none.
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

internal sealed class StandInHardwareSensors : IHardwareSensors
{
    private readonly object _gate = new();
    private (ulong Busy, ulong Total)? _last = Ticks();

    public CpuSensorsDto GetCpuSensors()
    {
        var load = ReadLoad();
        var clock = ClockMhz();
        return new CpuSensorsDto(load.HasValue || clock.HasValue, clock, load, DateTimeOffset.UtcNow);
    }

    public HardwareSensorsDto GetSensors()
    {
        var cpu = GetCpuSensors();
        return new HardwareSensorsDto(cpu.Available, cpu.Available ? "" : "No CPU reading is available yet.",
            cpu.CpuClockMhz, cpu.CpuLoadPercent, null, [], false,
            "The stand-in platform has no drive health source.", cpu.CollectedAt);
    }

    private double? ReadLoad()
    {
        lock (_gate)
        {
            var previous = _last;
            var current = Ticks();
            _last = current;
            if (previous is not { } old || current is not { } now || now.Total <= old.Total)
                return null;
            return Math.Round(Math.Clamp((double)(now.Busy - old.Busy) / (now.Total - old.Total) * 100, 0, 100), 1);
        }
    }

    /// <summary>The aggregate "cpu" line: user nice system idle iowait irq softirq steal; idle and iowait are not busy.</summary>
    private static (ulong Busy, ulong Total)? Ticks()
    {
        try
        {
            var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(ulong.Parse).ToArray();
            var total = fields.Aggregate(0UL, (sum, value) => sum + value);
            return (total - fields[3] - fields[4], total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The mean of the cores' current clocks: /proc/cpuinfo's "cpu MHz" lines, which an Arm
    /// machine's lacks, else each core's cpufreq scaling_cur_freq (kHz).</summary>
    private static double? ClockMhz()
    {
        try
        {
            var clocks = File.ReadLines("/proc/cpuinfo")
                .Where(line => line.StartsWith("cpu MHz", StringComparison.Ordinal))
                .Select(line => double.Parse(line[(line.IndexOf(':') + 1)..], System.Globalization.CultureInfo.InvariantCulture))
                .ToList();
            if (clocks.Count == 0)
                clocks = Directory.EnumerateDirectories("/sys/devices/system/cpu", "cpu*")
                    .Select(cpu => Path.Combine(cpu, "cpufreq", "scaling_cur_freq"))
                    .Where(File.Exists)
                    .Select(path => double.Parse(File.ReadAllText(path), System.Globalization.CultureInfo.InvariantCulture) / 1000)
                    .ToList();
            return clocks.Count > 0 ? Math.Round(clocks.Average()) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }
}
