using System;
using System.Collections.Generic;

namespace MelteNo.Core.Models;

/// <summary>
/// Read-only display snapshot of the current machine. Sent to the UI. No
/// persistence, no side effects.
/// </summary>
public sealed record SystemSnapshotDto(
    BasicSystemInfoDto System,
    DefenderStatusDto Defender,
    SecurityPostureDto Posture,
    ThreatDetectionReportDto Detections,
    int ProcessCount,
    IReadOnlyList<ProcessInfoDto> TopProcesses,
    IReadOnlyList<StartupItemDto> StartupItems,
    IReadOnlyList<TempLocationDto> TempLocations,
    PerformanceSampleDto Performance,
    DateTimeOffset CollectedAt);

/// <summary>
/// A single running process: a descriptive name, where it lives on disk,
/// whose it is, and the kind of program it belongs to.
/// </summary>
/// <param name="Path">Full path to the executable. Null when not visible.</param>
/// <param name="WorkingSetBytes">Current memory in use.</param>
/// <param name="CpuPercent">Share of CPU time across all cores. Null until measured.</param>
/// <param name="User">Account the process runs under, e.g. DOMAIN\user.</param>
/// <param name="StartTime">When the process was launched.</param>
/// <param name="Publisher">
/// The publisher of the signed file (e.g. "Microsoft Corporation"). Null when
/// the file isn't signed or the publisher could not be read.
/// </param>
/// <param name="Product">
/// The binary's own version-info product name (e.g. "Windows Terminal"). Null
/// when not available.
/// </param>
/// <param name="Signed">
/// Whether the file has a valid signature. Null when unknown.
/// </param>
/// <param name="Signer">
/// Who signed the file. Null when unknown.
/// </param>
/// <param name="IsWindows">
/// True when the process is a built-in Windows component that wants nothing
/// from the user. Null when unknown.
/// </param>
public sealed record ProcessInfoDto(
    int Pid,
    string Name,
    long WorkingSetBytes,
    double? CpuPercent,
    string? Path = null,
    string? User = null,
    DateTimeOffset? StartTime = null,
    string? Description = null,
    string? Publisher = null,
    string? Product = null,
    bool? Signed = null,
    string? Signer = null,
    int? SessionId = null,
    string? CatalogId = null,
    string? CatalogName = null,
    bool? IsWindows = null,
    bool? Verified = null,
    IReadOnlyList<HostedServiceDto>? Services = null);

/// <summary>
/// A service hosted inside a process, shown on that process's row.
/// </summary>
public sealed record HostedServiceDto(string Name, string DisplayName, string? CatalogId = null);
