namespace MelteNo.Core.Services;

/// <summary>Takes each raw sample a sampler reads.</summary>
public interface IMetricSampleSink
{
    void Record(MetricSeries series, double value);
}
