/*
 * Holds the usage threshold and the sample window for CpuPerformanceEvaluator, with default,
 * minimum and maximum constants; the init properties themselves accept any value.
 */
namespace MelteNo.Core.Services;

public sealed class CpuPerformanceOptions
{
    public const int DefaultWarningUsagePercent = 90;
    public const int MinimumWarningUsagePercent = 50;
    public const int MaximumWarningUsagePercent = 100;
    public const int DefaultWarningSampleCount = 15;
    public const int MinimumWarningSampleCount = 5;
    /// <summary>
    /// This maximum also caps how many samples CpuPerformanceWindow keeps.
    /// </summary>
    public const int MaximumWarningSampleCount = 20;

    public int WarningUsagePercent { get; init; } = DefaultWarningUsagePercent;
    public int WarningSampleCount { get; init; } = DefaultWarningSampleCount;
}
