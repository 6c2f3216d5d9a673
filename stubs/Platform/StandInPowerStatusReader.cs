// STAND-IN, not part of the agent: the power source from /sys/class/power_supply, in place of macOS's
// pmset, for the stand-in platform. A machine with no supply entries at all is a desktop on mains.
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

internal sealed class StandInPowerStatusReader : IPowerStatusReader
{
    private const string Supplies = "/sys/class/power_supply";

    public PowerSourceDto Read()
    {
        string? Attribute(string supply, string name)
        {
            try { return File.ReadAllText(Path.Combine(supply, name)).Trim(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }

        var supplies = Directory.Exists(Supplies) ? Directory.GetDirectories(Supplies) : [];
        var battery = supplies.FirstOrDefault(s => Attribute(s, "type") == "Battery");
        if (battery is null)
            return new PowerSourceDto(Available: true, HasBattery: false, OnBattery: false, BatteryPercent: null);
        var status = Attribute(battery, "status");
        return new PowerSourceDto(
            Available: true,
            HasBattery: true,
            OnBattery: status is null ? null : status == "Discharging",
            BatteryPercent: int.TryParse(Attribute(battery, "capacity"), out var percent) ? percent : null);
    }
}
