namespace MelteNo.Core.Services;

/// <summary>
/// The battery fact set. <c>Available</c> is whether the packs could be read; the charge fields
/// are null where the OS does not tell.
/// </summary>
public sealed record BatteryHealthDto(
    bool Available,
    bool? HasBattery,
    bool? PluggedIn,
    bool? Charging,
    int? Percent,
    IReadOnlyList<BatteryCapacityDto> Batteries,
    DateTimeOffset CheckedAt);

public sealed record BatteryCapacityDto(
    long? DesignCapacityMwh,
    long? FullChargeCapacityMwh,
    int? HealthPercent,
    int? CycleCount,
    string? Chemistry);

/// <summary>The charge state the OS reports; each field is null where it cannot tell.</summary>
public sealed record ChargeFacts(bool? HasBattery, bool? PluggedIn, bool? Charging, int? Percent);
