namespace MelteNo.Core.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The connection screen: which adapters exist and how good the ones in use are.
/// Everything is read while answering the request — nothing is polled, no
/// process is spawned per request — because a screen that ships with a care
/// worker is only welcome if it costs the machine nothing while it sits open.
/// </summary>
public sealed class ConnectionStatusService
{
    /// <summary>Disconnect events older than a week are not symptoms.</summary>
    public const int DisconnectLookbackDays = 7;

    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The wireless interface's own event log. Microsoft documents event 8003
    /// as the adapter disconnecting from a network, and the log is read in
    /// place — there is no process per request and nothing is polled.
    /// </summary>
    private const string WlanLog = "Microsoft-Windows-WLAN-AutoConfig/Operational";
    private const string WlanProvider = "Microsoft-Windows-WLAN-AutoConfig";
    private const int WlanDisconnectedEventId = 8003;

    private readonly IConnectionStatusSources _sources;
    private readonly IWindowsEventLogReader? _events;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private (DateTimeOffset At, ConnectionStatusDto Status)? _cached;

    public ConnectionStatusService(
        IConnectionStatusSources sources,
        IWindowsEventLogReader? events = null,
        TimeProvider? time = null)
    {
        _sources = sources;
        _events = events;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The current state, refreshed at most every 30 seconds.</summary>
    public ConnectionStatusDto Get()
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // The cache is refreshed only once more than 30 seconds have passed, so a read at
            // exactly 30 seconds still returns the stored result. The first call always reads,
            // because nothing is cached yet.
            if (_cached is null || now - _cached.Value.At > CacheFor)
            {
                // Read runs inside the lock, so concurrent callers wait for one refresh instead of
                // each querying the adapters. The stored time is the lock's own "now", which can
                // trail the At that Read reports by however long Read took.
                _cached = (now, Read());
            }
            return _cached.Value.Status;
        }
    }

    private ConnectionStatusDto Read()
    {
        var now = _time.GetUtcNow();
        IReadOnlyList<AdapterFacts> adapters;
        try
        {
            adapters = _sources.ReadAdapters();
        }
        catch (Exception ex) when (
            ex is System.Net.NetworkInformation.NetworkInformationException
               or InvalidOperationException
               or PlatformNotSupportedException)
        {
            // An unreadable adapter list returns a result with Available false instead of
            // throwing. Exceptions other than these three still propagate to the caller.
            return ConnectionStatusDto.Unavailable(
                "The network adapters could not be read.", now);
        }

        var internet = _sources.ReadInternetLevels();
        // Up adapters are listed before down ones, and within that Ethernet comes before Wifi by
        // enum order. Only the first six survive, so a machine with many down adapters loses the
        // down ones first.
        var listed = adapters
            .Where(adapter => adapter.Kind is AdapterKind.Ethernet or AdapterKind.Wifi)
            .OrderByDescending(adapter => adapter.Up)
            .ThenBy(adapter => adapter.Kind)
            .Take(6)
            .Select(adapter => new ConnectionAdapterDto(
                Kind: adapter.Kind is AdapterKind.Wifi ? "wifi" : "ethernet",
                Connected: adapter.Up,
                LinkSpeedMbps: adapter.Up && adapter.SpeedBitsPerSecond is > 0
                    ? adapter.SpeedBitsPerSecond / 1_000_000
                    : null,
                HasAddress: adapter.Up && adapter.HasAddress,
                SelfAssignedAddress: adapter.Up && adapter.SelfAssigned,
                HasGateway: adapter.Up && adapter.HasGateway,
                DnsServers: adapter.Up ? adapter.DnsServers : 0,
                Internet: !adapter.Up ? "disconnected" : InternetOf(internet, adapter.Name)))
            .ToList();

        var vpn = adapters.Any(adapter => adapter.Kind is AdapterKind.Vpn && adapter.Up);
        // Radio facts are asked for only while some Wi-Fi adapter is up. The disconnect history
        // below needs just an adapter to exist, because drops matter most while the link is down.
        var wifi = adapters.Any(adapter => adapter.Kind is AdapterKind.Wifi && adapter.Up)
            ? _sources.ReadWifiLink()
            : null;
        // The disconnect history depends only on a Wi-Fi adapter existing. A machine with no Wi-Fi
        // adapter reports null, which is different from zero drops.
        var wifiAdapterPresent = adapters.Any(adapter => adapter.Kind is AdapterKind.Wifi);
        var (disconnects, lastDisconnectAt) = wifiAdapterPresent
            ? ReadDisconnects(now)
            : (null, null);

        ConnectionWifiDto? connectedWifi = null;
        if (wifi is not null)
        {
            // A radio reporting outside 0–100 is pinned to the ends of that range.
            var signal = Math.Clamp(wifi.SignalPercent, 0, 100);
            // The rates arrive in kbit/s and are truncated to whole Mbit/s. For example, 144,400
            // becomes 144. A value of zero or less becomes null instead of a zero rate.
            var receiveMbps = wifi.ReceiveKbps is > 0 ? wifi.ReceiveKbps / 1000 : null;
            var transmitMbps = wifi.TransmitKbps is > 0 ? wifi.TransmitKbps / 1000 : null;
            connectedWifi = new ConnectionWifiDto(
                SignalPercent: signal,
                ReceiveMbps: receiveMbps,
                TransmitMbps: transmitMbps,
                Standard: StandardOf(wifi.PhyType));
        }

        return new ConnectionStatusDto(
            Available: true,
            Message: null,
            Adapters: listed,
            Wifi: connectedWifi,
            VpnConnected: vpn,
            WifiDisconnects: disconnects,
            WifiDisconnectLookbackDays: DisconnectLookbackDays,
            LastWifiDisconnectAt: lastDisconnectAt,
            CheckedAt: now);
    }

    /// <summary>
    /// How much of the internet a connected adapter actually provides,
    /// reported by Windows rather than guessed: connectivity-level 1 means
    /// addressed but no traffic leaves, 2 and 3 are a local-network view only
    /// (Microsoft: constrained internet, a view that is not the internet).
    /// Absent where the signal is unavailable, never invented.
    /// </summary>
    private static string InternetOf(
        IReadOnlyDictionary<string, int>? levels,
        string name)
    {
        // "unknown" covers both a platform with no level signal and an adapter missing from the
        // map. This means names must match the map keys exactly.
        if (levels is null || !levels.TryGetValue(name, out var level))
        {
            return "unknown";
        }
        // Any level above 4 also counts as internet. A level of 0 or any negative value reads as
        // disconnected, even for an adapter that is up.
        return level switch
        {
            >= 4 => "internet",
            2 or 3 => "local_network",
            1 => "no_traffic",
            _ => "disconnected",
        };
    }

    private (int? Count, DateTimeOffset? LastAt) ReadDisconnects(DateTimeOffset now)
    {
        // Without an event reader, the count is unknown rather than zero.
        if (_events is null)
        {
            return (null, null);
        }
        // A clear cannot carry a five-year log through a 7-day question, so
        // the bound travels with the query.
        var read = _events.ReadProviderEvents(WlanLog, WlanProvider, now.AddDays(-DisconnectLookbackDays));
        // A synthetic result is the reader saying it cannot answer here; an
        // error is a reader that did but could not say. Neither is a count of
        // zero, so the fact is withheld rather than shown as a healthy link.
        if (read.IsSynthetic || !string.IsNullOrWhiteSpace(read.Error))
        {
            return (null, null);
        }
        var drops = read.Events.Where(entry => entry.Id == WlanDisconnectedEventId).ToList();
        // Count and newest time come from the same filtered list. When the reader returns events
        // but none has id 8003, Count is 0 and Max over the empty list yields null, so LastAt is
        // null.
        return (drops.Count, drops.Max(entry => entry.TimeCreated));
    }

    /// <summary>The Wi-Fi standard a Native802_11 phy type names; null when it names none the customer would recognise.</summary>
    internal static string? StandardOf(int? phyType) => phyType switch
    {
        4 => "802.11a",
        5 => "802.11b",
        6 => "802.11g",
        7 => "Wi-Fi 4 (802.11n)",
        8 => "Wi-Fi 5 (802.11ac)",
        10 => "Wi-Fi 6 (802.11ax)",
        11 => "Wi-Fi 7 (802.11be)",
        _ => null,
    };
}

/// <summary>One adapter, reduced to what the connection screen is allowed to know.</summary>
public sealed record AdapterFacts(
    string Name,
    AdapterKind Kind,
    bool Up,
    long? SpeedBitsPerSecond,
    bool HasAddress,
    bool SelfAssigned,
    bool HasGateway,
    int DnsServers);

/// <summary>The radio's own account of the current association.</summary>
public sealed record WifiLinkFacts(
    int SignalPercent,
    long? ReceiveKbps,
    long? TransmitKbps,
    int? PhyType);

/// <summary>
/// The real sources behind the connection screen: .NET enumerates the
/// interfaces.
/// </summary>
public class NetworkInterfaceSources : IConnectionStatusSources
{
    private static readonly string[] VirtualMarkers =
        ["Hyper-V", "Virtual", "VMware", "VirtualBox", "Loopback", "Docker", "vEthernet", "WSL", "Bluetooth"];

    private static readonly string[] VpnMarkers =
        ["VPN", "WireGuard", "Tailscale", "TAP-", "OpenVPN", "WAN Miniport",
         "AnyConnect", "ZeroTier", "Fortinet", "GlobalProtect", "TUN"];

    private static readonly string[] Ipv6TransitionMarkers =
        ["Teredo", "6to4", "ISATAP"];

    /// <summary>Enumerates every adapter that speaks IP, up or not, from the OS's own list.</summary>
    public IReadOnlyList<AdapterFacts> ReadAdapters()
    {
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter =>
                adapter.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4)
                || adapter.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6))
            .Select(Describe)
            .ToList();
    }

    /// <summary>This platform has no internet-level signal to read.</summary>
    public virtual IReadOnlyDictionary<string, int>? ReadInternetLevels() => null;

    /// <summary>This platform has no radio to ask.</summary>
    public virtual WifiLinkFacts? ReadWifiLink() => null;

    /// <summary>
    /// A Hyper-V VM's uplink is its virtual switch, and Windows labels it
    /// “Hyper-V Virtual Ethernet Adapter” — which reads as virtual to the name
    /// markers and to .NET alike. It has a gateway and no hypervisor fingerprint,
    /// which is exactly how it differs from the host interfaces Windows types
    /// Other: the vSwitch-internal Ethernet carries a link-local address and no
    /// gateway, and the default-switch NAT carries a private address with a
    /// private gateway. So only the uplink is re-read as wired, and only so that
    /// the screen can look at this customer's ethernet.
    /// </summary>
    internal static AdapterKind LinkCarrierKind(
        AdapterKind kind, string description, bool up, bool hasGateway)
        => kind is AdapterKind.Other
                && up
                && hasGateway
                && description.Contains("Hyper-V Virtual Ethernet", StringComparison.OrdinalIgnoreCase)
            ? AdapterKind.Ethernet
            : kind;

    internal static AdapterKind KindOf(
        System.Net.NetworkInformation.NetworkInterfaceType type,
        string? description,
        string name)
    {
        // Description and name are searched together, so a marker found in either one classifies
        // the adapter.
        var label = $"{description} {name}";
        // Teredo, 6to4 and ISATAP are IPv6 transition tunnels Windows creates
        // on its own, so they are Other, never VPN.
        if (Ipv6TransitionMarkers.Any(marker =>
                label.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return AdapterKind.Other;
        }
        // VPN is decided before the virtual markers. As a result, an adapter whose label matches
        // both lists, such as a virtual VPN adapter, reads as VPN.
        if (type is System.Net.NetworkInformation.NetworkInterfaceType.Ppp
                or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
            || VpnMarkers.Any(marker => label.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return AdapterKind.Vpn;
        }
        // This check runs only after the VPN test, so a name containing "Virtual" never hides a
        // tunnel that was already matched.
        if (type is System.Net.NetworkInformation.NetworkInterfaceType.Loopback
            || VirtualMarkers.Any(marker => label.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return AdapterKind.Other;
        }
        return type switch
        {
            System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => AdapterKind.Wifi,
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                or System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit
                or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT
                or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx
                or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
                => AdapterKind.Ethernet,
            _ => AdapterKind.Other,
        };
    }

    private static AdapterFacts Describe(System.Net.NetworkInformation.NetworkInterface adapter)
    {
        var kind = KindOf(adapter.NetworkInterfaceType, adapter.Description, adapter.Name);
        var up = adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;

        var hasAddress = false;
        var selfAssigned = false;
        var hasGateway = false;
        var dnsServers = 0;
        try
        {
            var properties = adapter.GetIPProperties();
            foreach (var address in properties.UnicastAddresses)
            {
                if (address.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    continue;
                }
                // Only IPv4 addresses get this far, so bytes always holds four entries.
                var bytes = address.Address.GetAddressBytes();
                // 169.254/16: the adapter up but DHCP answered by nobody,
                // which is the difference between "no cable" and "no DHCP".
                if (bytes[0] == 169 && bytes[1] == 254)
                {
                    selfAssigned = true;
                }
                else
                {
                    // A single routable address is enough. Any link-local addresses alongside it
                    // are then cleared by the constructor call below.
                    hasAddress = true;
                }
            }
            hasGateway = properties.GatewayAddresses.Any(gateway =>
                !gateway.Address.Equals(System.Net.IPAddress.Any)
                && !gateway.Address.Equals(System.Net.IPAddress.IPv6Any));
            dnsServers = properties.DnsAddresses.Count;
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // The adapter vanished between the list and the query.
        }

        long? speed = null;
        try
        {
            // Some adapters report a speed of zero or -1 when no link exists. Both are treated as
            // unknown.
            speed = adapter.Speed > 0 ? adapter.Speed : null;
        }
        catch (PlatformNotSupportedException)
        {
            // Some kinds do not report a link speed; absent, not invented.
        }

        // This must run after the IP properties are read, because the re-typing depends on up and
        // hasGateway.
        kind = LinkCarrierKind(kind, adapter.Description, up, hasGateway);
        // "Self-assigned" is true only when 169.254 is the adapter's sole IPv4 address. That is
        // the pattern of an up link with no DHCP answer.
        return new AdapterFacts(adapter.Name, kind, up, speed, hasAddress, selfAssigned && !hasAddress, hasGateway, dnsServers);
    }
}
