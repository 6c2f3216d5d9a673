namespace MelteNo.Core.Services;

/// <summary>
/// What <see cref="SuspiciousTrafficClassifier"/> made of one connection: a level ("safe", "review" or
/// "suspicious") and, when it is not safe, the reason in words a person can use.
/// </summary>
public readonly record struct TrafficRisk(string Level, string? Reason)
{
    /// <summary>
    /// The only level built with a null Reason; every other classifier result carries one.
    /// </summary>
    public static readonly TrafficRisk Safe = new("safe", null);
}
