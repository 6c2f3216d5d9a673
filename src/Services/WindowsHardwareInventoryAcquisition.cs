/*
 * Serves Windows hardware-inventory lookups. Basic info and sensors pass straight to the injected
 * services, WQL queries run through WMI, and per-adapter packet error counters come from .NET
 * network interfaces. Adapter reads share a lock-guarded snapshot keyed by normalized adapter
 * identifier, rebuilt at most once every three seconds, so a burst of adapter reads costs one
 * enumeration. Failures come back as results with Available false and a message instead of
 * exceptions.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareInventoryAcquisition : IHardwareInventoryAcquisition
{
    /// <summary>
    /// Uses the system clock and the built-in interface enumerator.
    /// </summary>
    public WindowsHardwareInventoryAcquisition(
        SystemInfoService systemInfo,
        HardwareSensorService sensors)
        : this(systemInfo, sensors, TimeProvider.System)
    {
    }

    /// <summary>
    /// Lets tests supply a clock and a replacement enumerator to control cache expiry and snapshot
    /// contents.
    /// </summary>
    internal WindowsHardwareInventoryAcquisition(
        SystemInfoService systemInfo,
        HardwareSensorService sensors,
        TimeProvider timeProvider,
        Func<Dictionary<string, NetworkPacketStatisticsReadResult>>? interfaceEnumerator = null)
    {
        _systemInfo = systemInfo;
        _sensors = sensors;
        _timeProvider = timeProvider;
        _interfaceEnumerator = interfaceEnumerator ?? EnumerateInterfaces;
    }

    public BasicSystemInfoDto GetBasicInfo() => _systemInfo.GetBasicInfo();

    public HardwareSensorsDto GetSensors() => _sensors.GetSensors();

    /// <summary>
    /// Each WMI object becomes one record whose property lookups ignore case. If enumeration throws
    /// midway, the records gathered so far are still returned, flagged as failed with the exception
    /// message.
    /// </summary>
    public HardwareInventoryQueryResult Query(string wql)
    {
        var records = new List<HardwareInventoryRecord>();
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var results = searcher.Get();
            foreach (var managementObject in results)
            {
                using var _ = managementObject;
                var values = managementObject.Properties
                    .Cast<PropertyData>()
                    .ToDictionary(
                        property => property.Name,
                        property => property.Value,
                        StringComparer.OrdinalIgnoreCase);
                records.Add(new HardwareInventoryRecord(values));
            }
        }
        catch (Exception exception)
        {
            return new(records, false, exception.Message);
        }

        return new(records, true, null);
    }

    public NetworkPacketStatisticsReadResult ReadNetworkPacketStatistics(string adapterGuid)
    {
        // An identifier that is blank after trimming spaces and braces can't match any snapshot
        // key, so it is rejected before touching the cache.
        var normalized = NormalizeAdapterGuid(adapterGuid);
        if (normalized is null)
        {
            return new(
                Statistics: null,
                Available: false,
                Message: "Windows did not expose an adapter identifier; packet error counters are unavailable.");
        }

        var interfaceStats = GetInterfaceStatistics();
        // A null snapshot (enumeration failed) and an adapter missing from it both yield the
        // generic could-not-read result.
        return interfaceStats is not null && interfaceStats.TryGetValue(normalized, out var result)
            ? result
            : CouldNotRead();
    }

    private Dictionary<string, NetworkPacketStatisticsReadResult>? GetInterfaceStatistics()
    {
        lock (_interfaceGate)
        {
            var now = _timeProvider.GetUtcNow();
            // Example: a snapshot filled at 10.0 s is reused at 12.9 s and rebuilt at 13.0 s. A
            // null snapshot is cached the same way, so a failed enumeration waits three seconds
            // before retrying.
            if (_interfaceStatsAt is { } cachedAt
                && now - cachedAt < InterfaceCacheTtl)
            {
                return _interfaceStats;
            }

            // Enumerating inside the lock makes concurrent callers wait for one rebuild rather
            // than each starting their own.
            var snapshot = _interfaceEnumerator();
            _interfaceStats = snapshot;
            _interfaceStatsAt = now;
            return snapshot;
        }
    }

    private static Dictionary<string, NetworkPacketStatisticsReadResult>? EnumerateInterfaces()
    {
        try
        {
            var snapshot = new Dictionary<string, NetworkPacketStatisticsReadResult>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var normalized = NormalizeAdapterGuid(networkInterface.Id);
                if (normalized is not null)
                {
                    // A later interface with the same normalized identifier overwrites the earlier
                    // entry.
                    snapshot[normalized] = ReadOneInterface(networkInterface);
                }
            }

            return snapshot;
        }
        catch
        {
            // Any failure while listing interfaces makes the whole snapshot null rather than
            // partial.
            return null;
        }
    }

    private static NetworkPacketStatisticsReadResult ReadOneInterface(NetworkInterface networkInterface)
    {
        try
        {
            var stats = networkInterface.GetIPStatistics();
            // Traffic counts unicast and non-unicast packets in both directions. Errors add
            // discarded packets to errored ones.
            var packets = stats.UnicastPacketsReceived
                + stats.NonUnicastPacketsReceived
                + stats.UnicastPacketsSent
                + stats.NonUnicastPacketsSent;
            var errors = stats.IncomingPacketsWithErrors
                + stats.OutgoingPacketsWithErrors
                + stats.IncomingPacketsDiscarded
                + stats.OutgoingPacketsDiscarded;

            // A negative total in either sum is reported as invalid instead of passed on.
            return packets >= 0L && errors >= 0L
                ? new(new(packets, errors), true, null)
                : new(null, false, "Windows returned invalid packet counters for this adapter.");
        }
        catch
        {
            // A failure here affects only this interface's entry, not the rest of the snapshot.
            return CouldNotRead();
        }
    }

    private static NetworkPacketStatisticsReadResult CouldNotRead() => new(
        Statistics: null,
        Available: false,
        Message: "Windows packet error counters could not be read for this adapter.");

    private static string? NormalizeAdapterGuid(string? adapterGuid)
    {
        // Example: " {ABCD} " becomes "ABCD", and null stays null.
        var normalized = adapterGuid?.Trim().Trim('{', '}');
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static readonly TimeSpan InterfaceCacheTtl = TimeSpan.FromSeconds(3);

    private readonly SystemInfoService _systemInfo;
    private readonly HardwareSensorService _sensors;
    private readonly TimeProvider _timeProvider;
    private readonly Func<Dictionary<string, NetworkPacketStatisticsReadResult>?> _interfaceEnumerator;
    private readonly object _interfaceGate = new();
    private Dictionary<string, NetworkPacketStatisticsReadResult>? _interfaceStats;
    private DateTimeOffset? _interfaceStatsAt;
}
