/*
 * Tests BatteryHealthService and ConnectionStatusService through hand-written fakes of their
 * sources, so no real battery, adapter or event log is read. Packs returns whatever pack list a
 * test sets and counts the reads; Links wraps a test-supplied adapter list with fixed internet
 * levels and Wi-Fi link facts. A TestClock is moved forward to check when packs are read again.
 */
using System.Net.NetworkInformation;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class BatteryAndConnectionTests
{
    /// <summary>
    /// Next left null stands for a probe that could not be read; an empty list is a machine with no
    /// packs.
    /// </summary>
    private sealed class Packs(ChargeFacts charge) : IBatteryHealthSources
    {
        public IReadOnlyList<BatteryFacts>? Next { get; set; }
        public int Reads { get; private set; }

        public IReadOnlyList<BatteryFacts> ReadBatteries() { Reads++; return Next!; }

        public ChargeFacts ReadCharge() => charge;
    }

    [Fact]
    public void Battery_reports_health_per_pack_and_caches_packs_but_retries_an_unread_probe()
    {
        var clock = new TestClock(DateTimeOffset.UtcNow);
        var sources = new Packs(new(null, true, false, 97)) { Next = null };
        var service = new BatteryHealthService(sources, clock);

        // With no packs read, the status is unavailable and HasBattery stays unknown.
        Assert.Equal((false, (bool?)null), (service.Get().Available, service.Get().HasBattery));
        sources.Next = [new(5000, 4000, 0, " LION "), new(100, 90, 12, null, RelativeCapacity: true)];
        clock.Now += TimeSpan.FromMinutes(2);
        // Two minutes on, the unread probe is tried again and now finds both packs.
        var battery = service.Get();

        Assert.Equal((true, (bool?)true, (bool?)true, (int?)97), (battery.Available, battery.HasBattery, battery.PluggedIn, battery.Percent));
        // Health is full over design capacity, 4000 of 5000 giving 80; a cycle count of 0 comes
        // back as null and the chemistry is trimmed.
        Assert.Equal(new BatteryCapacityDto(5000, 4000, 80, null, "LION"), battery.Batteries[0]);
        // A pack with relative capacity reports no absolute values, only 90 of 100 as health, and
        // keeps its cycle count.
        Assert.Equal(new BatteryCapacityDto(null, null, 90, 12, null), battery.Batteries[1]);
        clock.Now += TimeSpan.FromMinutes(9);
        service.Get();
        // Four Get calls make only two reads: the second call at the same instant and the call
        // nine minutes after the packs were read both reuse earlier results.
        Assert.Equal(2, sources.Reads);
    }

    [Fact]
    public void A_desktop_without_packs_has_no_battery()
    {
        // An empty pack list is a successful read, so the status is available with no battery.
        var battery = new BatteryHealthService(new Packs(new(null, true, null, null)) { Next = [] }).Get();

        Assert.Equal((true, (bool?)false), (battery.Available, battery.HasBattery));
    }

    private sealed class Links(Func<IReadOnlyList<AdapterFacts>> adapters) : IConnectionStatusSources
    {
        public IReadOnlyList<AdapterFacts> ReadAdapters() => adapters();

        public IReadOnlyDictionary<string, int> ReadInternetLevels() => new Dictionary<string, int> { ["Wi-Fi"] = 4, ["Ethernet"] = 2 };

        public WifiLinkFacts ReadWifiLink() => new(120, 144_400, 0, 10);
    }

    [Fact]
    public void Connection_status_reads_adapters_levels_radio_and_wlan_drops_through_the_custom_reader()
    {
        var drop = DateTimeOffset.UtcNow.AddDays(-1);
        // Only the two 8003 events count as drops, and the later one, at drop, becomes the last
        // disconnect time.
        var wlan = new FakeEventLog(new()
        {
            ["Microsoft-Windows-WLAN-AutoConfig/Operational"] = Events.Of(Events.Id(8003, drop.AddHours(-5)), Events.Id(8003, drop), Events.Id(8001)),
        });
        var options = CustomEventLogOptions.FromBuildConfig(new() { ["customEventLogName"] = "MelteNoTest", ["customEventLogProvider"] = "MelteNoTest" });
        var service = new ConnectionStatusService(new Links(() =>
        [
            new("Wi-Fi", AdapterKind.Wifi, true, 866_000_000, true, false, true, 2),
            new("Ethernet", AdapterKind.Ethernet, true, 1_000_000_000, false, true, false, 1),
            new("Cable", AdapterKind.Ethernet, false, null, false, false, false, 0),
            new("Tunnel", AdapterKind.Vpn, true, null, true, false, false, 0),
        ]), new CustomEventLogReader(wlan, options));

        var status = service.Get();

        // The VPN adapter is left out of the list but sets VpnConnected; the unplugged cable shows
        // as disconnected.
        Assert.Equal([("wifi", "internet", false), ("ethernet", "local_network", true), ("ethernet", "disconnected", false)],
            status.Adapters.Select(a => (a.Kind, a.Internet, a.SelfAssignedAddress)));
        // The fake link's 120 comes back as 100, 144_400 as 144 and 0 as null.
        Assert.Equal(new ConnectionWifiDto(100, 144, null, "Wi-Fi 6 (802.11ax)"), status.Wifi);
        Assert.Equal((true, (int?)2, (DateTimeOffset?)drop), (status.VpnConnected, status.WifiDisconnects, status.LastWifiDisconnectAt));
    }

    [Fact]
    public void Unreadable_adapters_give_an_unavailable_status_not_a_throw()
    {
        // The throwing adapter read is caught inside Get; no event reader is passed here.
        var status = new ConnectionStatusService(new Links(() => throw new NetworkInformationException())).Get();

        Assert.False(status.Available);
        Assert.Null(status.WifiDisconnects);
    }
}
