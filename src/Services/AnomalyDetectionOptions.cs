/*
 * Carries the tunable thresholds and timings for anomaly detection as init-only properties, each
 * with a default that an object initializer can override.
 */
namespace MelteNo.Core.Services;

/// <summary>Thresholds and timings used by anomaly detection.</summary>
public sealed class AnomalyDetectionOptions
{
    /// <summary>
    /// With the defaults, the three deviation thresholds rise from 3.0 to 4.0 to 5.0.
    /// </summary>
    public double DeviationsAbove { get; init; } = 3.0;
    public double AllHoursDeviationsAbove { get; init; } = 4.0;
    public double SevereDeviations { get; init; } = 5.0;
    public int WindowMinutes { get; init; } = 5;
    public int MinimumWindowMinutes { get; init; } = 3;
    public int OpenAfterMinutes { get; init; } = 10;
    public int CloseAfterMinutes { get; init; } = 10;
    public TimeSpan LongRunning { get; init; } = TimeSpan.FromHours(1);
    public TimeSpan RelearnAfter { get; init; } = TimeSpan.FromDays(7);
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromMinutes(30);
}
