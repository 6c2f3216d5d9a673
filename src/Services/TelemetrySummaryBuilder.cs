/*
 * Flattens a system snapshot into nested string-keyed dictionaries with snake_case keys for the
 * telemetry summary. FromSnapshot derives memory percentage, total temp bytes, the enabled startup
 * count and the first five processes, then embeds posture and detection blocks built field by
 * field. Process history and the network summary are added only when supplied and non-empty. The
 * network block keeps established external TCP connections, groups them by process, counts
 * distinct remote hosts and keeps the busiest 15. Timestamps are written in round-trip "o" format.
 */
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Assembles the telemetry batch's compact 'system_summary' from the collected
/// snapshot.
/// Kept to non-sensitive fields: counts, percentages and the newer
/// process-history / network / security-posture blocks, never command lines or
/// account names.
/// </summary>
public static class TelemetrySummaryBuilder
{
    /// <summary>
    /// Caps how many processes the network summary lists.
    /// </summary>
    private const int MaxNetworkProcesses = 15;

    public static Dictionary<string, object?> FromSnapshot(
        SystemSnapshotDto snapshot,
        ProcessHistoryDto? processHistory = null,
        IReadOnlyList<NetworkConnectionDto>? connections = null)
    {
        var system = snapshot.System;
        double memoryUsage = 0;
        // A zero total leaves usage at 0 instead of dividing by zero.
        if (system.TotalMemoryBytes > 0)
        {
            // Example: 16 GiB total with 4 GiB available gives (1 - 0.25) * 100 = 75.
            memoryUsage = (1d - (double)system.AvailableMemoryBytes / system.TotalMemoryBytes) * 100d;
        }

        long tempBytes = snapshot.TempLocations.Sum(location => location.SizeBytes);
        // Takes the first five in the snapshot's existing order; nothing here re-sorts them.
        var topProcesses = snapshot.TopProcesses
            .Take(5)
            .Select(p => new Dictionary<string, object?>
            {
                ["name"] = p.Name,
                ["cpu_percent"] = p.CpuPercent,
                ["working_set_bytes"] = p.WorkingSetBytes
            })
            .ToList();

        // Math.Round defaults to rounding half to even, so 72.25 becomes 72.2. startup_item_count
        // counts only enabled entries.
        var summary = new Dictionary<string, object?>
        {
            ["memory_usage_percent"] = Math.Round(memoryUsage, 1),
            ["process_count"] = snapshot.ProcessCount,
            ["uptime_seconds"] = system.SystemUptimeSeconds,
            ["defender_available"] = snapshot.Defender.Available,
            ["defender_real_time"] = snapshot.Defender.RealTimeProtectionEnabled,
            ["security_posture"] = BuildSecurityPosture(snapshot.Posture),
            ["threat_detections"] = BuildThreatDetections(snapshot.Detections),
            ["temp_bytes"] = tempBytes,
            ["startup_item_count"] = snapshot.StartupItems.Count(item => item.Enabled),
            ["top_processes"] = topProcesses
        };

        // Optional blocks are omitted entirely rather than set to null.
        if (processHistory is not null && processHistory.Processes is { Count: > 0 })
        {
            // When history is null or has no processes, the key is absent rather than empty.
            summary["process_history"] = BuildProcessHistory(processHistory);
        }

        if (connections is not null)
        {
            var networkSummary = BuildNetworkSummary(connections);
            // Even a non-empty connection list yields no key when no connection passes the filter.
            if (networkSummary.Count > 0)
            {
                summary["network_summary"] = networkSummary;
            }
        }

        return summary;
    }

    /// <summary>
    /// A null SignatureLastUpdated stays null instead of being formatted.
    /// </summary>
    private static Dictionary<string, object?> BuildSecurityPosture(SecurityPostureDto posture) => new()
    {
        ["source"] = posture.Source,
        ["available"] = posture.Available,
        ["verdict"] = posture.Verdict,
        ["products"] = posture.Products.Select(p => new Dictionary<string, object?>
        {
            ["display_name"] = p.DisplayName,
            ["type"] = p.Type,
            ["enabled"] = p.Enabled,
            ["definitions_current"] = p.DefinitionsCurrent,
            ["is_passive"] = p.IsPassive,
            ["is_defender"] = p.IsDefender,
            ["registration_stale"] = p.RegistrationStale,
            ["detection_visibility"] = p.DetectionVisibility,
            ["signature_last_updated"] = p.SignatureLastUpdated?.ToString("o")
        }).ToList(),
        ["firewall"] = new Dictionary<string, object?>
        {
            ["domain"] = posture.Firewall.Domain,
            ["private"] = posture.Firewall.Private,
            ["public"] = posture.Firewall.Public,
            ["enabled"] = posture.Firewall.Enabled
        },
        ["disk_encryption"] = posture.DiskEncryption,
        ["app_gating"] = posture.AppGating,
        ["system_integrity"] = posture.SystemIntegrity,
        ["message"] = posture.Message,
        ["collected_at"] = posture.CollectedAt.ToString("o"),
        ["contract_version"] = posture.ContractVersion,
    };

    private static Dictionary<string, object?> BuildThreatDetections(ThreatDetectionReportDto report) => new()
    {
        ["source"] = report.Source,
        ["available"] = report.Available,
        ["active_count"] = report.ActiveCount,
        ["total_count"] = report.TotalCount,
        ["detections"] = report.Detections.Select(d => new Dictionary<string, object?>
        {
            ["threat_name"] = d.ThreatName,
            ["severity"] = d.Severity,
            ["status"] = d.Status,
            ["active"] = d.Active,
            ["detected_at"] = d.DetectedAt?.ToString("o")
        }).ToList(),
        ["message"] = report.Message,
        ["collected_at"] = report.CollectedAt.ToString("o"),
        ["contract_version"] = report.ContractVersion,
    };

    private static Dictionary<string, object?> BuildProcessHistory(ProcessHistoryDto history) => new()
    {
        ["sample_count"] = history.SampleCount,
        ["window_seconds"] = history.WindowSeconds,
        ["processes"] = history.Processes.Select(p => new Dictionary<string, object?>
        {
            ["name"] = p.Name,
            ["pids"] = p.Pids,
            ["peak_cpu_percent"] = p.PeakCpuPercent,
            ["average_cpu_percent"] = p.AverageCpuPercent,
            ["peak_memory_bytes"] = p.PeakMemoryBytes
        }).ToList()
    };

    /// <summary>
    /// Top egress by process name — established, non-loopback outbound TCP only.
    /// Listeners and loopback traffic are excluded to keep the section focused
    /// on outbound connection-rate signal.
    /// </summary>
    private static List<Dictionary<string, object?>> BuildNetworkSummary(IReadOnlyList<NetworkConnectionDto> connections)
    {
        var aggregates = new Dictionary<string, NetworkAggregate>();

        foreach (var connection in connections)
        {
            // Only TCP rows in ESTABLISHED state with an external remote are counted; protocol and
            // status compare case-insensitively.
            if (!string.Equals(connection.Protocol, "TCP", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(connection.Status, "ESTABLISHED", StringComparison.OrdinalIgnoreCase) ||
                !IsExternalRemote(connection.RemoteAddress))
            {
                continue;
            }

            // Groups by process name using the default case-sensitive comparer, unlike the
            // case-insensitive host set.
            if (!aggregates.TryGetValue(connection.Process, out var aggregate))
            {
                aggregate = new NetworkAggregate();
                aggregates[connection.Process] = aggregate;
            }

            aggregate.Count++;
            aggregate.Hosts.Add(HostOf(connection.RemoteAddress));
        }

        // Sorts by connection count descending and keeps the top 15 processes.
        return aggregates
            .OrderByDescending(kv => kv.Value.Count)
            .Take(MaxNetworkProcesses)
            .Select(kv => new Dictionary<string, object?>
            {
                ["name"] = kv.Key,
                ["established_count"] = kv.Value.Count,
                ["distinct_remote_hosts"] = kv.Value.Hosts.Count
            })
            .ToList();
    }

    private static string HostOf(string remoteAddress)
    {
        // Every row's remote address ends in its port, unbracketed for IPv6 as the network
        // inspector writes it, so LastIndexOf finds the port: "2001:db8::1:443" gives "2001:db8::1".
        var colon = remoteAddress.LastIndexOf(':');
        // With no colon, or a colon only at index 0, the whole address is treated as the host.
        if (colon <= 0)
        {
            return remoteAddress;
        }

        var port = remoteAddress[(colon + 1)..];
        // If the text after the last colon isn't all digits, such as a "*" port, the whole address
        // is kept as the host.
        return port.Length > 0 && port.All(char.IsDigit)
            ? remoteAddress[..colon]
            : remoteAddress;
    }

    /// <summary>
    /// A mutable class, so the loop can update the count and host set in place without writing back
    /// to the dictionary.
    /// </summary>
    private sealed class NetworkAggregate
    {
        public int Count;
        public readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsExternalRemote(string remoteAddress)
    {
        var value = remoteAddress.Trim();
        if (value.Length == 0 || value.StartsWith('*'))
        {
            return false;
        }

        return !value.StartsWith("127.", StringComparison.Ordinal) &&
               !value.StartsWith("0.0.0.0", StringComparison.Ordinal) &&
               !value.StartsWith("::1", StringComparison.Ordinal) &&
               !value.StartsWith("[::1]", StringComparison.Ordinal) &&
               !value.StartsWith("[::]", StringComparison.Ordinal);
    }
}
