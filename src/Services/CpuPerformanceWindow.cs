/*
 * Keeps a rolling queue of CPU usage samples and re-evaluates the pressure after each one through
 * CpuPerformanceEvaluator.
 */
namespace MelteNo.Core.Services;

public sealed class CpuPerformanceWindow
{
    private CpuPerformanceOptions _options;
    private readonly Queue<double> _history = new();

    public CpuPerformanceWindow(CpuPerformanceOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the queue.
    /// </summary>
    public IReadOnlyList<double> History => _history.ToArray();

    public CpuPerformancePressure AddSample(bool available, double usagePercent)
    {
        if (!available)
        {
            // An unavailable reading discards all history, so sustained pressure needs an unbroken
            // run of samples.
            _history.Clear();
        }
        else
        {
            _history.Enqueue(usagePercent);
            // The cap is the maximum allowed sample count, not the configured one, so any
            // WarningSampleCount up to 20 has enough samples kept.
            while (_history.Count > CpuPerformanceOptions.MaximumWarningSampleCount)
            {
                _history.Dequeue();
            }
        }
        return CpuPerformanceEvaluator.Evaluate(_history, _options);
    }
}
