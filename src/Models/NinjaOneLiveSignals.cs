/*
 * Declares immutable records that carry device status readings, each pairing an Available flag
 * with its measured values.
 */
namespace MelteNo.Core.Models;

/// <summary>
/// OnBattery and BatteryPercent are nullable, so an unknown reading stays distinct from false or
/// zero.
/// </summary>
public sealed record PowerSourceDto(
    bool Available,
    bool HasBattery,
    bool? OnBattery,
    int? BatteryPercent);

public sealed record RecycleBinSignalDto(
    bool Available,
    long SizeBytes,
    long ItemCount);

public sealed record BrowserCacheSignalDto(
    bool Available,
    long SizeBytes,
    bool Partial);

public sealed record AppCrashSignalDto(
    bool Available,
    int WindowDays,
    IReadOnlyList<AppCrashDto> Apps,
    string? Message = null);

/// <summary>
/// CrashesLastDay and HangsLastDay default to zero when callers omit them.
/// </summary>
public sealed record AppCrashDto(
    string Name,
    int Crashes,
    int Hangs,
    DateTimeOffset LastAt,
    int CrashesLastDay = 0,
    int HangsLastDay = 0);
