namespace MelteNo.Core.Services;

/// <summary>
/// Thresholds and timings of the trend detector. The sweep runs once an hour over hour means, so
/// its windows are counted in hours and days where the anomaly detector's are in minutes.
/// </summary>
public sealed class TrendDetectionOptions
{
    /// <summary>Growth that already costs real time to deal with: below it a rise is never a trend.</summary>
    public double TempGrowthFloorMbPerHour { get; init; } = 100;
    public double VolumeFillFloorGbPerHour { get; init; } = 1;
    /// <summary>A filling volume is severe when it runs out within this time at the current rate.</summary>
    public TimeSpan FullWithin { get; init; } = TimeSpan.FromHours(24);
    public double DeviationsAbove { get; init; } = 3.0;
    public double SevereDeviations { get; init; } = 5.0;
    /// <summary>Consecutive hours that must all grow, and the usual hours they are measured against.</summary>
    public int RecentHours { get; init; } = 3;
    public int MinimumUsualHours { get; init; } = 24;
    /// <summary>Inside the fifteen days of hour means the sweep reads.</summary>
    public TimeSpan UsualWindow { get; init; } = TimeSpan.FromDays(14);
    public TimeSpan RelearnAfter { get; init; } = TimeSpan.FromDays(7);
    /// <summary>Longer than the hour between sweeps, so one late sweep does not close a record.</summary>
    public TimeSpan StaleAfter { get; init; } = TimeSpan.FromHours(3);
    public TimeSpan LeakWindow { get; init; } = TimeSpan.FromHours(6);
    public int LeakMinimumSamples { get; init; } = 12;
    public double LeakMinimumSlopeMbPerHour { get; init; } = 50;
    public double LeakMinimumRSquared { get; init; } = 0.8;
    public double LeakMarginMb { get; init; } = 300;
    /// <summary>Within the seven days that process samples are kept.</summary>
    public TimeSpan LeakUsualWindow { get; init; } = TimeSpan.FromDays(7);
    public TimeSpan LeakMinimumHistory { get; init; } = TimeSpan.FromDays(1);
}
