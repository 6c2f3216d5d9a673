/*
 * One inventory row held as a property map, whose indexer yields null for a missing name, and a
 * query result carrying the rows, an availability flag and an error.
 */
using System.Management;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

public sealed record HardwareInventoryRecord(IReadOnlyDictionary<string, object?> Properties)
{
    public object? this[string name] => Properties.GetValueOrDefault(name);
}

public sealed record HardwareInventoryQueryResult(IReadOnlyList<HardwareInventoryRecord> Items, bool Available, string? Error = null);
