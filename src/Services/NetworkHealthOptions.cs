/*
 * Init-only settings for network health checks: how many days of events to look back over, and
 * packet error-rate thresholds in basis points. The defaults are 7 days, a warning at 100 (1%),
 * critical at 500 (5%), and a minimum of 100 packets. The Minimum/Maximum constants give bounds,
 * but this class does not clamp values to them.
 */
namespace MelteNo.Core.Services;

public sealed class NetworkHealthOptions
{
    public const int DefaultEventLookbackDays = 7;
    public const int MinimumEventLookbackDays = 1;
    public const int MaximumEventLookbackDays = 30;
    public const int DefaultWarningPacketErrorRateBasisPoints = 100;
    public const int DefaultCriticalPacketErrorRateBasisPoints = 500;
    public const int DefaultMinimumPacketsForErrorRate = 100;
    public const int MinimumPacketErrorRateBasisPoints = 1;
    public const int MaximumPacketErrorRateBasisPoints = 10000;
    public const int MinimumPacketCountForErrorRate = 1;
    public const int MaximumPacketCountForErrorRate = 1000000;

    /// <summary>
    /// Recomputed from EventLookbackDays on every read, so the default 7 gives a seven-day
    /// TimeSpan.
    /// </summary>
    public TimeSpan EventLookback => TimeSpan.FromDays(EventLookbackDays);

    public int EventLookbackDays { get; init; } = DefaultEventLookbackDays;

    public int WarningPacketErrorRateBasisPoints { get; init; } = DefaultWarningPacketErrorRateBasisPoints;

    public int CriticalPacketErrorRateBasisPoints { get; init; } = DefaultCriticalPacketErrorRateBasisPoints;

    public int MinimumPacketsForErrorRate { get; init; } = DefaultMinimumPacketsForErrorRate;
}
