using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Windows battery facts: each pack from the battery driver's WMI classes in root\wmi
/// (BatteryStaticData, BatteryFullChargedCapacity, BatteryCycleCount, joined by InstanceName),
/// falling back to Win32_Battery where the driver classes cannot be read; the charge from
/// GetSystemPowerStatus.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBatteryHealthSources : IBatteryHealthSources
{
    /// <summary>BATTERY_CAPACITY_RELATIVE: the capacities are relative figures, not mWh.</summary>
    private const uint CapacityRelative = 0x40000000;

    private const byte NoSystemBattery = 128;
    private const byte Charging = 8;
    private const byte Unknown = 255;

    /// <summary>The packs; empty on a machine without one, null when neither source could be read.</summary>
    public IReadOnlyList<BatteryFacts>? ReadBatteries()
    {
        try
        {
            var fullCharge = ByInstance("SELECT InstanceName, FullChargedCapacity FROM BatteryFullChargedCapacity", "FullChargedCapacity");
            var cycles = ByInstance("SELECT InstanceName, CycleCount FROM BatteryCycleCount", "CycleCount");
            var packs = new List<BatteryFacts>();
            using var searcher = new ManagementObjectSearcher(@"root\wmi",
                "SELECT InstanceName, DesignedCapacity, Chemistry, Capabilities FROM BatteryStaticData");
            foreach (ManagementBaseObject pack in searcher.Get())
            {
                var instance = pack["InstanceName"]?.ToString() ?? string.Empty;
                packs.Add(new BatteryFacts(
                    ToLong(pack["DesignedCapacity"]),
                    fullCharge.GetValueOrDefault(instance),
                    (int)cycles.GetValueOrDefault(instance),
                    DriverChemistry(pack["Chemistry"]),
                    ToLong(pack["Capabilities"]) is { } capabilities && (capabilities & CapacityRelative) != 0));
            }

            if (packs.Count > 0)
            {
                return packs;
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // Desktops and some drivers answer "not supported" here; Win32_Battery still tells.
        }

        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DesignCapacity, FullChargeCapacity, Chemistry FROM Win32_Battery");
            return searcher.Get()
                .Cast<ManagementBaseObject>()
                .Select(battery => new BatteryFacts(
                    ToLong(battery["DesignCapacity"]),
                    ToLong(battery["FullChargeCapacity"]),
                    null,
                    ClassChemistry(ToLong(battery["Chemistry"]))))
                .ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            return null;
        }
    }

    /// <summary>All null when the call fails or Windows reports the value as unknown (255).</summary>
    public ChargeFacts ReadCharge()
    {
        if (!WindowsPowerStatusReader.GetSystemPowerStatus(out var status))
        {
            return new ChargeFacts(null, null, null, null);
        }

        bool? hasBattery = status.BatteryFlag == Unknown ? null : (status.BatteryFlag & NoSystemBattery) == 0;
        return new ChargeFacts(
            hasBattery,
            status.ACLineStatus switch { 1 => true, 0 => false, _ => null },
            hasBattery is { } present ? present && (status.BatteryFlag & Charging) != 0 : null,
            hasBattery == true && status.BatteryLifePercent <= 100 ? status.BatteryLifePercent : null);
    }

    /// <summary>One root\wmi class's value per battery instance; an unreadable class gives an empty map.</summary>
    private static Dictionary<string, long> ByInstance(string wql, string property)
    {
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\wmi", wql);
            foreach (ManagementBaseObject row in searcher.Get())
            {
                if (row["InstanceName"]?.ToString() is { } instance && ToLong(row[property]) is { } value)
                {
                    values[instance] = value;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // Many drivers expose no cycle count; the pack is still listed without it.
        }

        return values;
    }

    private static long? ToLong(object? value) =>
        value is not null && long.TryParse(value.ToString(), out var result) ? result : null;

    /// <summary>
    /// The driver packs four ASCII letters into the value ("LION", "LiP ", "NiMH", "PbAc"...), low
    /// byte first.
    /// </summary>
    private static string? DriverChemistry(object? value)
    {
        if (ToLong(value) is not { } packed || packed == 0)
        {
            return null;
        }

        var code = string.Concat(BitConverter.GetBytes((uint)packed).TakeWhile(b => b != 0).Select(b => (char)b)).Trim();
        return code.ToUpperInvariant() switch
        {
            "LION" or "LI-I" => "Lithium-ion",
            "LIP" => "Lithium polymer",
            "NIMH" => "Nickel metal hydride",
            "NICD" => "Nickel cadmium",
            "NIZN" => "Nickel zinc",
            "PBAC" => "Lead acid",
            "" => null,
            _ => code,
        };
    }

    /// <summary>Win32_Battery's chemistry codes; 1 (Other) and 2 (Unknown) name none.</summary>
    private static string? ClassChemistry(long? code) => code switch
    {
        3 => "Lead acid",
        4 => "Nickel cadmium",
        5 => "Nickel metal hydride",
        6 => "Lithium-ion",
        7 => "Zinc air",
        8 => "Lithium polymer",
        _ => null,
    };
}

/// <summary>Platforms without a battery source: the packs and the charge are both unknown.</summary>
public sealed class UnavailableBatteryHealthSources : IBatteryHealthSources
{
    /// <summary>Null, which the service reports as unreadable rather than as no battery.</summary>
    public IReadOnlyList<BatteryFacts>? ReadBatteries() => null;

    public ChargeFacts ReadCharge() => new(null, null, null, null);
}
