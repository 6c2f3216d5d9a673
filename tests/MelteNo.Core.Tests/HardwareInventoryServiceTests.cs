/*
 * Builds a machine from a FakeAcquisition, with WMI rows keyed by class and one storage sensor
 * whose provider health each test chooses. It assembles a HardwareInventoryService whose CPU, GPU,
 * motherboard and memory services share one CustomDeceptionEventService. The tests check the
 * resulting profile: component order, the disk rated by provider health matched on serial number,
 * unknown instead of healthy when the event log cannot be read, and custom-log events turned into
 * extra condition components.
 */
#pragma warning disable CA1416 // the health rules are plain logic over the readers each test hands in
using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class HardwareInventoryServiceTests
{
    /// <summary>
    /// Binary gigabyte. The 16 GiB installed memory is reported as "16 GB RAM".
    /// </summary>
    private const ulong GiB = 1024UL * 1024 * 1024;

    /// <summary>
    /// The provider health string goes onto the storage sensor whose serial equals the WMI disk
    /// serial once padding is ignored. That makes the disk component pick it up.
    /// </summary>
    private static FakeAcquisition Machine(string providerHealth) => new(
        new BasicSystemInfoDto("core", "pc", "u", "Windows 11 Pro", "X64", "X64", "Intel(R) Core(TM) i7", 8,
            16 * GiB, 8 * GiB, [], 100, "rt", DateTimeOffset.UtcNow, 1),
        new HardwareSensorsDto(true, null!, 3000, 12, null,
            [new StorageSensorDto("Samsung SSD", "S3Z9NB0K123456", providerHealth, null, null)], true, null!, DateTimeOffset.UtcNow),
        new()
        {
            ["Win32_Processor"] = [new { NumberOfCores = 4, NumberOfLogicalProcessors = 8, MaxClockSpeed = 3000 }],
            ["Win32_VideoController"] = [new { Name = "Intel UHD", AdapterCompatibility = "Intel", ConfigManagerErrorCode = 0, Status = "OK" }],
            ["Win32_PhysicalMemory"] = [new { Capacity = 16 * GiB, Speed = 3200, Manufacturer = "Hynix" }],
            // The inventory pads the serial that the Storage provider reports bare.
            ["Win32_DiskDrive"] = [new { Model = "Samsung SSD 860", Size = 500 * GiB, SerialNumber = "   S3Z9NB0K123456", Status = "OK" }],
            ["Win32_BIOS"] = [new { SMBIOSBIOSVersion = "1.2", SerialNumber = "To Be Filled By O.E.M.", Status = "OK" }],
            ["Win32_BaseBoard"] = [new { Manufacturer = "Dell", Product = "0ABC", Status = "OK" }],
            ["Win32_NetworkAdapter"] = [new { Name = "Intel Ethernet", Manufacturer = "Intel", GUID = "{A}", ConfigManagerErrorCode = 0, Status = "OK", NetConnectionStatus = 2 }],
            ["Win32_ComputerSystem"] = [new { Manufacturer = "Dell", Model = "XPS 13", PCSystemType = 2 }],
        });

    /// <summary>
    /// The same event reader feeds the CPU, GPU and motherboard services and the custom event
    /// service. Options default to None, so no custom log is read unless a test passes one.
    /// </summary>
    private static HardwareInventoryService Service(IHardwareInventoryAcquisition acquisition, IWindowsEventLogReader events,
        CustomEventLogOptions? options = null)
    {
        var custom = new CustomDeceptionEventService(events, options ?? CustomEventLogOptions.None);
        return new(acquisition,
            new CpuHealthEventService(events, custom), new CpuHealthOptions(),
            new MemoryHealthService(new FakeMemoryReader(new([], [5])), custom), new MemoryHealthOptions(),
            new GpuHealthService(events, custom), new GpuHealthOptions(),
            new MotherboardHealthService(events, custom), new MotherboardHealthOptions(),
            new StorageHealthOptions(), new NetworkHealthOptions(), custom);
    }

    [Fact]
    public void Profile_attaches_provider_health_by_serial_and_rates_the_device()
    {
        // An Unhealthy provider reading makes the disk critical and due for replacement. That
        // single component sets the overall rating to critical with a count of one.
        var profile = Service(Machine("Unhealthy"), new FakeEventLog()).GetProfile();

        Assert.Equal(["cpu", "gpu", "ram", "storage", "motherboard", "network_card"], profile.Components.Select(c => c.Category));
        var disk = profile.Components.Single(c => c.Category == "storage");
        Assert.Equal(("critical", "Unhealthy", true), (disk.Status, disk.Details["health"], disk.RequiresReplacement));
        Assert.All(profile.Components.Where(c => c.Category != "storage"), c => Assert.Equal("healthy", c.Status));
        Assert.Equal(("critical", 1), (profile.OverallHealth, profile.ComponentsNeedingReplacement));
        // A PCSystemType of 2 comes out as laptop, and the placeholder BIOS serial comes out as
        // "Not available".
        Assert.Equal(("XPS 13", "laptop", "Not available", "16 GB RAM"),
            (profile.DeviceModel, profile.DeviceType, profile.SerialNumber, profile.Components.Single(c => c.Category == "ram").Model));
    }

    [Fact]
    public void Unreadable_evidence_shows_unknown_not_healthy()
    {
        // Every read then returns no events plus an error. The CPU is rated unknown, and the
        // overall rating drops to fair.
        var profile = Service(Machine("Healthy"), new FakeEventLog(error: "access denied")).GetProfile();

        Assert.Equal("unknown", profile.Components.Single(c => c.Category == "cpu").Status);
        Assert.Equal("fair", profile.OverallHealth);
    }

    [Fact]
    public void Custom_log_events_become_condition_components_through_the_wrapping_reader()
    {
        var options = CustomEventLogOptions.FromBuildConfig(new() { ["customEventLogName"] = "MelteNoTest", ["customEventLogProvider"] = "MelteNoTest" });
        // The assertions show that these three ids in the custom log produce a critical storage
        // condition, a warning network condition and a critical RAM component.
        var inner = new FakeEventLog(new() { ["MelteNoTest"] = Events.Of(Events.Id(3002), Events.Id(5001), Events.Id(1002)) });

        // The options go to both the wrapping reader and the service, so reads of the configured
        // log are marked synthetic and the custom service knows which log to query.
        var profile = Service(Machine("Healthy"), new CustomEventLogReader(inner, options), options).GetProfile();

        Assert.Equal("critical", profile.Components.Single(c => c.Id == "storage-custom-condition").Status);
        Assert.Equal("warning", profile.Components.Single(c => c.Id == "network-custom-condition").Status);
        Assert.Equal("critical", profile.Components.Single(c => c.Category == "ram").Status);
    }
}
