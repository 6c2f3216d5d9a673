/*
 * Hand-written implementations of the reader interfaces for tests: an event log served from a
 * dictionary, WMI answers built from anonymous objects, a fixed memory reader, and helpers for
 * building event entries.
 */
using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

/// <summary>Event logs keyed by provider (System reads) or by log name (other logs).</summary>
internal sealed class FakeEventLog(Dictionary<string, WindowsEventLogReadResult>? logs = null, string? error = null) : IWindowsEventLogReader
{
    public WindowsEventLogReadResult ReadProviderEvents(string providerName, DateTimeOffset since) => Get(providerName);

    /// <summary>
    /// System log reads are looked up by provider and other logs by log name. An unknown key gives
    /// an empty result carrying the configured error, or none.
    /// </summary>
    public WindowsEventLogReadResult ReadProviderEvents(string logName, string providerName, DateTimeOffset since) =>
        logName == "System" ? Get(providerName) : Get(logName);

    private WindowsEventLogReadResult Get(string key) =>
        logs?.GetValueOrDefault(key) ?? new WindowsEventLogReadResult([], error);
}

/// <summary>WMI answers keyed by the class after FROM.</summary>
internal sealed class FakeAcquisition(BasicSystemInfoDto info, HardwareSensorsDto sensors,
    Dictionary<string, object?[]> classes) : IHardwareInventoryAcquisition
{
    public BasicSystemInfoDto GetBasicInfo() => info;

    public HardwareSensorsDto GetSensors() => sensors;

    public HardwareInventoryQueryResult Query(string wql)
    {
        // Takes the word after " FROM ", so "SELECT Name FROM Win32_BIOS WHERE x" looks up
        // Win32_BIOS.
        var name = wql.Split(" FROM ")[1].Split(' ')[0];
        // Each anonymous row becomes a record whose property names match without regard to case. A
        // class with no entry is reported as unreadable.
        return classes.TryGetValue(name, out var rows)
            ? new([.. rows.Select(row => new HardwareInventoryRecord(
                row!.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(row), StringComparer.OrdinalIgnoreCase)))], true)
            : new([], false, "not readable");
    }

    /// <summary>
    /// Every adapter reports 10,000 packets with no errors.
    /// </summary>
    public NetworkPacketStatisticsReadResult ReadNetworkPacketStatistics(string? adapterGuid) =>
        new(new NetworkPacketStatistics(10_000, 0), true, null);
}

internal sealed class FakeMemoryReader(MemoryHealthReadResult result) : IMemoryHealthReader
{
    public MemoryHealthReadResult ReadMemoryHealth() => result;
}

internal static class Events
{
    public static WindowsEventLogReadResult Of(params WindowsEventLogEntry[] events) => new(events);

    /// <summary>
    /// Events default to one hour ago, inside the look-back windows the tests use.
    /// </summary>
    public static WindowsEventLogEntry Id(int id, DateTimeOffset? at = null, Dictionary<string, string>? data = null) =>
        new(id, null, null, at ?? DateTimeOffset.UtcNow.AddHours(-1), data);
}
