/*
 * Data shapes for a storage health check: the input readings and event counts, the resulting
 * status with flags, and tunable thresholds with defaults and permitted ranges.
 */
namespace MelteNo.Core.Services;

/// <summary>
/// RemainingLifePercent is nullable so a missing life reading can be represented, and both counts
/// default to zero when omitted.
/// </summary>
public sealed record StorageHealthInput(
    string DeviceStatus,
    string ProviderHealthStatus,
    double? RemainingLifePercent,
    int CustomHealthWarningCount = 0,
    int CustomDeviceFailureCount = 0);

public sealed record StorageHealthAssessment(
    string Status,
    IReadOnlyList<string> Flags);

public sealed class StorageHealthOptions
{
  /// <summary>
  /// The minimum and maximum pairs bound each setting, but the init setters below do not apply
  /// them.
  /// </summary>
  public const int DefaultEventLookbackDays = 7;
  public const int MinimumEventLookbackDays = 1;
  public const int MaximumEventLookbackDays = 30;
  public const int DefaultCriticalRemainingLifePercent = 20;
  public const int DefaultWarningRemainingLifePercent = 50;
  public const int MinimumCriticalRemainingLifePercent = 1;
  public const int MaximumCriticalRemainingLifePercent = 49;
  public const int MinimumWarningRemainingLifePercent = 2;
  public const int MaximumWarningRemainingLifePercent = 100;

  public int EventLookbackDays { get; init; } = DefaultEventLookbackDays;
  /// <summary>
  /// Computed on each read from EventLookbackDays, so the default 7 gives a seven-day span.
  /// </summary>
  public TimeSpan EventLookback => TimeSpan.FromDays(EventLookbackDays);
  public int CriticalRemainingLifePercent { get; init; } =
    DefaultCriticalRemainingLifePercent;
  public int WarningRemainingLifePercent { get; init; } =
    DefaultWarningRemainingLifePercent;
}
