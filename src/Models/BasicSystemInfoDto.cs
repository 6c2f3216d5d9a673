namespace MelteNo.Core.Models;

/// <summary>The machine's fixed facts and its memory and drives at <c>CapturedAt</c>.</summary>
public sealed record BasicSystemInfoDto(
    string AppName,
    string MachineName,
    string UserName,
    string OsDescription,
    string OsArchitecture,
    string ProcessArchitecture,
    string CpuModel,
    int ProcessorCount,
    ulong TotalMemoryBytes,
    ulong AvailableMemoryBytes,
    IReadOnlyList<DriveInfoDto> Drives,
    long SystemUptimeSeconds,
    string RuntimeVersion,
    DateTimeOffset CapturedAt,
    int SessionId);

/// <summary>One ready drive; <c>CloudProvider</c> names the sync client behind a cloud-only volume.</summary>
public sealed record DriveInfoDto(
    string Name,
    string DriveType,
    string Format,
    ulong TotalBytes,
    ulong AvailableBytes,
    string? CloudProvider);
