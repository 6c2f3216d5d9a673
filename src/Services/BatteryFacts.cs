namespace MelteNo.Core.Services;

/// <summary>
/// One battery's capacities, in milliwatt-hours unless
/// <c>RelativeCapacity</c> is set; <c>DesignCapacityMwh</c> is the rating
/// when the battery was new.
/// </summary>
public sealed record BatteryFacts(
    long? DesignCapacityMwh, long? FullChargeCapacityMwh, int? CycleCount,
    string? Chemistry, bool RelativeCapacity = false);
