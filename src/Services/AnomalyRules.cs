namespace MelteNo.Core.Services;

/// <summary>
/// What the monitor looks for on one metric, and the tightest it is allowed
/// to be. Each figure is a starting point, with CPU, memory, disk and network
/// kept apart by their own <c>Component</c>.
/// </summary>
public sealed record AnomalyRule(
    string Metric,
    string Component,

    /// <summary>
    /// Below this, nothing is ever an anomaly.
    /// </summary>
    double Floor,

    /// <summary>
    /// A threshold that describes the metric on its own terms rather than by
    /// how it normally behaves, or <c>null</c> where there is none.
    /// </summary>
    double? BadAbove,

    /// <summary>
    /// This rule's own ceiling: CPU, memory and network latency are capped at
    /// high, disk and upload at medium, download at low.
    /// </summary>
    AnomalySeverity MaximumSeverity,

    /// <summary>
    /// Who to name when this reading stands on its own.
    /// </summary>
    AnomalyAttribution Attribution);

/// <summary>
/// The rule that applies to each metric the monitor knows about. A metric
/// without one has no floor either, so nothing about it is ever raised.
/// </summary>
public static class AnomalyRules
{
    /// <summary>
    /// Keyed once rather than re-matched in a switch on every reading.
    /// </summary>
    private static readonly Dictionary<string, AnomalyRule> Rules =
        new AnomalyRule[]
        {
            new("cpu.usage", "CPU", 15, 85, AnomalySeverity.High, AnomalyAttribution.TopCpuProcess),
            new("memory.used", "Memory", 10, 90, AnomalySeverity.High, AnomalyAttribution.TopMemoryProcess),
            new("disk.write", "Disk", 20, null, AnomalySeverity.Medium, AnomalyAttribution.None),

            new("disk.read", "Disk", 20, null, AnomalySeverity.Medium, AnomalyAttribution.None),
            new("net.upload", "Network", 5, null, AnomalySeverity.Medium, AnomalyAttribution.None),
            new("net.download", "Network", 20, null, AnomalySeverity.Low, AnomalyAttribution.None),
            new("net.latency", "Network", 50, 300, AnomalySeverity.High, AnomalyAttribution.None),
        }.ToDictionary(rule => rule.Metric);

    /// <summary>The rule for <paramref name="metric"/>, or <c>null</c>.</summary>
    public static AnomalyRule? For(string metric) =>
        Rules.GetValueOrDefault(metric);
}
