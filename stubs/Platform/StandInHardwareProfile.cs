// STAND-IN, not part of the agent: the hardware profile from what /proc and /sys/class/dmi/id hold,
// in place of macOS's system_profiler, for the stand-in platform. It knows the parts but not their
// health, so every part and the whole are "unknown".
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

internal sealed class StandInHardwareProfile : IHardwareProfile
{
    private const string Dmi = "/sys/class/dmi/id";

    public DeviceProfileDto GetProfile(bool fresh = false)
    {
        var now = DateTimeOffset.UtcNow;
        var cpu = ProcField("/proc/cpuinfo", "model name") ?? "Unknown CPU";
        var memory = ProcField("/proc/meminfo", "MemTotal") ?? "";
        var vendor = DmiValue("sys_vendor") ?? "";
        List<HardwareComponentDto> components =
        [
            new("cpu-0", "cpu", "Processor", cpu, "", "unknown",
                new Dictionary<string, string> { ["cores"] = Environment.ProcessorCount.ToString() }, [], "", "", "", "", false, now),
            new("memory-0", "memory", "Memory", memory, "", "unknown",
                new Dictionary<string, string> { ["capacity"] = memory }, [], "", "", "", "", false, now),
        ];
        // DMI chassis types 8-14, 30-32 are portables.
        var chassis = int.TryParse(DmiValue("chassis_type"), out var type)
            ? type is >= 8 and <= 14 or >= 30 and <= 32 ? "laptop" : "desktop"
            : "unknown";
        return new DeviceProfileDto(DmiValue("product_name") ?? "Unknown device", chassis, vendor,
            DmiValue("product_serial") ?? "", WindowsOsInfo.GetCommercialDescription(), DmiValue("bios_version") ?? "",
            now, components, "unknown", 0);
    }

    private static string? DmiValue(string name) => Read(Path.Combine(Dmi, name))?.Trim() is { Length: > 0 } value ? value : null;

    private static string? ProcField(string path, string field) =>
        Read(path)?.Split('\n').FirstOrDefault(line => line.StartsWith(field, StringComparison.Ordinal)) is { } line
            ? line[(line.IndexOf(':') + 1)..].Trim()
            : null;

    private static string? Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
