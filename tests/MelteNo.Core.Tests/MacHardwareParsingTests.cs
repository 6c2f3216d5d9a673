using System.Runtime.InteropServices;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class MacHardwareParsingTests
{
    [Fact]
    public void Pmset_output_gives_the_source_and_the_internal_battery_charge()
    {
        // Charge 81 comes from the internal battery line; the source from the "Now drawing from"
        // line.
        var laptop = MacPowerStatusReader.Parse("Now drawing from 'Battery Power'\n -InternalBattery-0 (id=4653155)\t81%; discharging; 5:12 remaining present: true\n");
        var desktop = MacPowerStatusReader.Parse("Now drawing from 'AC Power'\n");

        Assert.Equal(new(true, true, true, 81), laptop);
        // AC power with no battery line still reads as available, with no charge.
        Assert.Equal(new(true, false, false, null), desktop);
        // No output at all means the status is unavailable.
        Assert.False(MacPowerStatusReader.Parse(null).Available);
    }

    [Fact]
    public void System_profiler_json_gives_components_verdicts_and_the_overall_rating()
    {
        const string json = """
            {
              "SPHardwareDataType": [{ "machine_name": "MacBook Pro", "machine_model": "Mac15,3", "chip_type": "Apple M3",
                                       "number_processors": "proc 8:4:4", "serial_number": "C02XYZ", "physical_memory": "16 GB" }],
              "SPNVMeDataType": [{ "_items": [{ "device_model": "APPLE SSD AP0512Z", "smart_status": "Failing", "size": "500 GB" }] }],
              "SPPowerDataType": [{ "sppower_battery_health_info": { "sppower_battery_health": "Fair", "sppower_battery_cycle_count": 512 } }]
            }
            """;

        // A failing SMART status makes storage critical and a "Fair" battery a warning; overall
        // the device is critical, with one component needing replacement.
        var profile = MacHardwareProfile.Build(json, "macOS 14.5", DateTimeOffset.UtcNow);

        Assert.Equal(("MacBook Pro (Mac15,3)", "laptop", "critical", 1), (profile.DeviceModel, profile.DeviceType, profile.OverallHealth, profile.ComponentsNeedingReplacement));
        Assert.Equal(["cpu:healthy", "motherboard:healthy", "ram:healthy", "storage:critical", "battery:warning"],
            profile.Components.Select(c => $"{c.Category}:{c.Status}"));
        // Performance cores come from "proc 8:4:4", the cycle count from the battery health info.
        Assert.Equal(("4", "512"), (profile.Components[0].Details["performanceCores"], profile.Components[^1].Details["cycleCount"]));
    }

    [Fact]
    public void The_mach_timebase_is_read_into_a_marshallable_struct_of_two_uints() =>
        Assert.Equal(8, Marshal.SizeOf<MacSystemProcessList.MachTimebaseInfo>());

    [Fact]
    public void A_failed_read_gives_no_output_where_only_standard_output_counts()
    {
        // Writes only to standard error and exits 1.
        string[] failing = ["-c", "echo 'The domain/default pair does not exist' >&2; exit 1"];
        // Counting standard output only, the failure gives null; otherwise the error text still
        // counts as output.
        Assert.Null(MacPostureReader.Run("/bin/sh", failing, standardOutputOnly: true));
        Assert.NotNull(MacPostureReader.Run("/bin/sh", failing, standardOutputOnly: false));
    }
}
