/*
 * Records for the connection status payload: per-adapter link and address details, an optional
 * Wi-Fi snapshot, VPN state, and Wi-Fi disconnect history over a lookback window, stamped with the
 * time checked.
 */
namespace MelteNo.Core.Services;

/// <summary>A network adapter in the connection status payload.</summary>
public sealed record ConnectionAdapterDto(
    string Kind,
    bool Connected,
    long? LinkSpeedMbps,
    bool HasAddress,
    bool SelfAssignedAddress,
    bool HasGateway,
    int DnsServers,
    string Internet);

/// <summary>Aggregated Wi-Fi snapshot.</summary>
public sealed record ConnectionWifiDto(
    int SignalPercent,
    long? ReceiveMbps,
    long? TransmitMbps,
    string Standard);

/// <summary>Consolidated network + wireless status payload.</summary>
public sealed record ConnectionStatusDto(
    bool Available,
    string Message,
    IReadOnlyList<ConnectionAdapterDto> Adapters,
    ConnectionWifiDto? Wifi,
    bool VpnConnected,
    int? WifiDisconnects,
    int WifiDisconnectLookbackDays,
    DateTimeOffset? LastWifiDisconnectAt,
    DateTimeOffset CheckedAt)
{
    /// <summary>
    /// Builds the payload for when status can't be read: no adapters or Wi-Fi, and a null
    /// disconnect count rather than zero, while the lookback days still report the service
    /// constant.
    /// </summary>
    public static ConnectionStatusDto Unavailable(string message, DateTimeOffset now) => new(
        Available: false,
        Message: message,
        Adapters: [],
        Wifi: null,
        VpnConnected: false,
        WifiDisconnects: null,
        WifiDisconnectLookbackDays: ConnectionStatusService.DisconnectLookbackDays,
        LastWifiDisconnectAt: null,
        CheckedAt: now);
}
