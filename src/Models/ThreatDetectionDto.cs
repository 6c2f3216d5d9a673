/*
 * Defines threat detection records and the report that wraps them, plus two visibility strings.
 * Every detection field except Active may be null. The report adds counts, a message, collection
 * time and a contract version that defaults to 1.
 */
using System;
using System.Collections.Generic;

namespace MelteNo.Core.Models;

public static class SecurityDetectionVisibility
{
    public const string Full = "full";
    public const string None = "none";
}

public sealed record ThreatDetectionDto(
    string? ThreatName,
    string? Severity,
    string? Status,
    bool Active,
    DateTimeOffset? DetectedAt);

public sealed record ThreatDetectionReportDto(
    string Source,
    bool Available,
    int ActiveCount,
    int TotalCount,
    IReadOnlyList<ThreatDetectionDto> Detections,
    string Message,
    DateTimeOffset CollectedAt,
    int ContractVersion = 1);
