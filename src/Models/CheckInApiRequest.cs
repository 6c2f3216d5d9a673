namespace MelteNo.Core.Models;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MelteNo.Core.Services;

// Wire shape of a check-in sent by a service/app instance to the cloud.
// Field names are snake_case; keep them in lock-step with the server-side
// contract or check-in silently drops fields.
public sealed record CheckInApiRequest(
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("core_version")] string CoreVersion,
    [property: JsonPropertyName("cpu_model")] string CpuModel,
    [property: JsonPropertyName("cpu_core_count")] int CpuCoreCount,
    [property: JsonPropertyName("total_memory_bytes")] long TotalMemoryBytes,
    [property: JsonPropertyName("available_memory_bytes")] long AvailableMemoryBytes,
    [property: JsonPropertyName("drives")] IReadOnlyList<CheckInDriveDto> Drives,
    [property: JsonPropertyName("telemetry")] Dictionary<string, object> Telemetry,
    [property: JsonPropertyName("anomalies")] IReadOnlyList<CheckInAnomalyDto>? Anomalies = null)
{
    // Stamps the check-in with the OS platform name this instance is
    // running on. Taken from `PlatformCapabilities.Platform` when the
    // request is built rather than threaded through every build path.
    [property: JsonPropertyName("platform")]
    public string Platform { get; init; } = PlatformCapabilities.Platform;
}

/// <summary>
/// Wire shape of one anomaly in a check-in.
/// </summary>
public sealed record CheckInAnomalyDto(
    [property: JsonPropertyName("anomaly_id")] string AnomalyId,
    [property: JsonPropertyName("metric")] string Metric,
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("component")] string Component,
    [property: JsonPropertyName("process_name")] string ProcessName,
    [property: JsonPropertyName("expected_value")] double ExpectedValue,
    [property: JsonPropertyName("actual_value")] double ActualValue,
    [property: JsonPropertyName("deviation_percent")] double DeviationPercent,
    [property: JsonPropertyName("severity")] string Severity,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("baseline_tier")] string BaselineTier,
    [property: JsonPropertyName("started_at")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("resolved_at")] DateTimeOffset? ResolvedAt,
    [property: JsonPropertyName("resolved_reason")] string ResolvedReason,
    [property: JsonPropertyName("synthetic")] bool Synthetic);

/// <summary>
/// Wire shape of one drive in a check-in. Unlike the other check-in records, its field names are
/// camelCase ("totalBytes", "availableBytes") rather than snake_case, so converting them to match
/// the rest would rename them on the wire. The request and anomaly records use snake_case, and any
/// renaming has to match what the receiving side reads. Both sizes are in bytes as longs. Nothing
/// here checks that AvailableBytes stays between zero and TotalBytes, so the values go out exactly
/// as they were built.
/// </summary>
public sealed record CheckInDriveDto(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("availableBytes")] long AvailableBytes);
