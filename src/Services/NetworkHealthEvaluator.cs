namespace MelteNo.Core.Services;

/// <summary>
/// A report-ready read of one network adapter's hardware and traffic state. An Error status,
/// missing hardware, a hardware malfunction, Device Manager code 43, or custom local-test adapter
/// failures are critical; other Device Manager problems, other statuses, a disabled adapter,
/// authentication or address trouble, a credentials requirement, an inactive virtual adapter,
/// or custom local-test packet losses are a warning. The packet-problem share is errors plus
/// discards in basis points of all packets; it uses no free-text heuristics.
/// </summary>
public static class NetworkHealthEvaluator
{
    public static NetworkHealthAssessment Evaluate(NetworkAdapterHealthState adapter, NetworkHealthOptions options)
    {
        List<string> flags = [];
        var status = "healthy";

        // Checks run in this order and each may only raise the status; "critical" is assigned
        // outright and "warning" only replaces "healthy".
        AddDeviceManagerState(adapter.ConfigManagerErrorCode, flags, ref status);
        AddWmiStatus(adapter.Status, flags, ref status);
        AddConnectionStatus(adapter.NetConnectionStatus, adapter.IsVirtualAdapter, flags, ref status);

        if (adapter.CustomAdapterFailureCount > 0)
        {
            status = "critical";
            flags.Add($"Local test source recorded {adapter.CustomAdapterFailureCount} network adapter failure event{Plural(adapter.CustomAdapterFailureCount)}.");
        }

        // Packet losses only count while still healthy, so a critical or warning status set
        // earlier is never lowered and no loss flag is added then.
        if (adapter.CustomPacketLossCount > 0 && status == "healthy")
        {
            status = "warning";
            flags.Add($"Local test source recorded {adapter.CustomPacketLossCount} network packet-loss event{Plural(adapter.CustomPacketLossCount)}.");
        }

        int? errorRate = null;
        var stats = adapter.PacketStatistics;
        // Below the minimum packet count no rate is computed, so a handful of early errors cannot
        // raise a flag and the result carries a null rate.
        if (stats is not null && stats.TotalPackets >= options.MinimumPacketsForErrorRate)
        {
            // Clamping keeps the share within 0 to 10,000 basis points even if the error count
            // exceeds the total; 37 of 10,000 packets gives 37, shown as 0.37%.
            errorRate = (int)Math.Round(
                Math.Clamp(stats.ErrorOrDiscardedPackets * 10_000d / stats.TotalPackets, 0d, 10_000d),
                MidpointRounding.AwayFromZero);
            // The critical threshold overrides any earlier status, while the warning branch only
            // applies when nothing else has flagged the adapter.
            if (errorRate >= options.CriticalPacketErrorRateBasisPoints)
            {
                status = "critical";
                flags.Add($"This adapter has {FormatPercent(errorRate.Value)} packets with errors or discards ({stats.ErrorOrDiscardedPackets:N0} of {stats.TotalPackets:N0}); investigate the adapter, cable, and driver.");
            }
            else if (errorRate >= options.WarningPacketErrorRateBasisPoints && status == "healthy")
            {
                status = "warning";
                flags.Add($"This adapter has {FormatPercent(errorRate.Value)} packets with errors or discards ({stats.ErrorOrDiscardedPackets:N0} of {stats.TotalPackets:N0}); check the adapter, cable, and driver.");
            }
        }

        return new NetworkHealthAssessment(status, flags, errorRate);
    }

    private static void AddDeviceManagerState(uint? value, List<string> flags, ref string status)
    {
        // Code 43 is critical; every other nonzero code is a warning, and null or 0 adds nothing.
        if (value == 43)
        {
            status = "critical";
            flags.Add("Windows stopped this network adapter because it reported a problem (Device Manager code 43).");
        }
        else if (value is > 0)
        {
            if (status == "healthy")
            {
                status = "warning";
            }

            flags.Add($"Windows reported a network-adapter problem (Device Manager code {value}).");
        }
    }

    private static void AddWmiStatus(string? value, List<string> flags, ref string status)
    {
        // A blank or "OK" status adds no flag; the match ignores case.
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.Equals(value, "Error", StringComparison.OrdinalIgnoreCase))
        {
            status = "critical";
            flags.Add("Windows reports this network adapter status as 'Error'.");
            return;
        }

        if (status == "healthy")
        {
            status = "warning";
        }

        flags.Add($"Windows reports this network adapter status as '{value.Trim()}'.");
    }

    private static void AddConnectionStatus(
        uint? value, bool isVirtualAdapter, List<string> flags, ref string status)
    {
        // Only statuses 4, 5, 6, 10, 11 and 12 add a flag; null and all other values leave the
        // assessment unchanged.
        switch (value)
        {
            case 4:
                // A missing virtual adapter is only a warning, since its software may simply be
                // inactive; missing physical hardware is critical.
                if (isVirtualAdapter)
                {
                    if (status == "healthy")
                    {
                        status = "warning";
                    }

                    flags.Add("Windows reports this virtual network adapter is not present. This can be normal while its VPN or virtual-networking software is inactive.");
                }
                else
                {
                    status = "critical";
                    flags.Add("Windows reports that this network adapter's hardware is not present.");
                }

                break;
            case 5:
                if (status == "healthy")
                {
                    status = "warning";
                }

                flags.Add("This network adapter is disabled in Windows.");
                break;
            case 6:
                status = "critical";
                flags.Add("Windows reports a hardware malfunction for this network adapter.");
                break;
            case 10:
            case 11:
            case 12:
                if (status == "healthy")
                {
                    status = "warning";
                }

                // Each of 10, 11 and 12 gets its own message inside the shared warning case.
                flags.Add(value is 12 ? "This network adapter needs credentials to connect."
                    : value is 10 ? "Network authentication failed for this adapter."
                    : "Windows reports an invalid network address for this adapter.");
                break;
        }
    }

    /// <summary>
    /// 125 basis points formats as "1.25%" and 100 as "1%", with at most two decimals.
    /// </summary>
    private static string FormatPercent(int basisPoints) =>
        $"{basisPoints / 100d:0.##}%";

    /// <summary>
    /// Only a count of exactly one drops the plural "s".
    /// </summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}

public sealed record NetworkAdapterHealthState(
    uint? ConfigManagerErrorCode,
    string? Status,
    uint? NetConnectionStatus,
    NetworkPacketStatistics? PacketStatistics,
    bool IsVirtualAdapter = false,
    int CustomPacketLossCount = 0,
    int CustomAdapterFailureCount = 0);

/// <summary>
/// Decides whether a network adapter is real hardware or a virtual/software adapter, and
/// therefore whether its offline/not-present state means anything.
/// </summary>
public static class NetworkAdapterClassifier
{
    private static readonly string[] VirtualAdapterMarkers =
    [
        "virtual", "vpn", "tunnel", "loopback", "tap", "wintun", "wireguard",
        "tailscale", "zerotier", "hyper-v", "vmware", "virtualbox", "sonicwall"
    ];

    /// <summary>
    /// Windows normally reports connection status 4 ("not present") for a software adapter
    /// whose VPN or virtual-switch component is temporarily inactive. The adapter counts as
    /// virtual when its name, manufacturer, or adapter type contains a known virtual-adapter marker.
    /// </summary>
    public static bool IsVirtualAdapter(string? name, string? manufacturer, string? adapterType)
    {
        // Blank parts are skipped so the joined text has no stray separators; all-blank input
        // yields an empty string and no match.
        var description = string.Join(" ",
            new[] { name, manufacturer, adapterType }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Matching is a case-insensitive substring test, so short markers such as "tap" also match
        // inside longer words.
        return VirtualAdapterMarkers.Any(marker =>
            description.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
