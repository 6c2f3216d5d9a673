/*
 * Decides whether recent CPU usage shows sustained high load by averaging the newest
 * WarningSampleCount samples and comparing the result with WarningUsagePercent.
 */
namespace MelteNo.Core.Services;

public sealed record CpuPerformancePressure(
    bool IsSustainedHighUsage,
    double AverageUsagePercent,
    int SampleCount);

public static class CpuPerformanceEvaluator
{
    public static CpuPerformancePressure Evaluate(
        IReadOnlyCollection<double> history,
        CpuPerformanceOptions options)
    {
        // With too few samples the result is not sustained, with average 0 and the actual count.
        if (history.Count < options.WarningSampleCount)
        {
            return new(false, 0, history.Count);
        }

        var recent = history.TakeLast(options.WarningSampleCount).ToArray();
        // The average is rounded to one decimal before the comparison: the samples 88, 90, 92, 91,
        // 89 average 90.0, which meets a threshold of 90.
        var average = Math.Round(recent.Average(), 1);
        return new(average >= options.WarningUsagePercent, average, recent.Length);
    }
}
