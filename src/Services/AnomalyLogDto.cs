namespace MelteNo.Core.Services;

/// <summary>
/// The shape of the local anomaly log: the unusual moments that were
/// recorded, plus what the monitor has learned is normal. A device whose
/// history is unavailable states that, with the reason, rather than
/// returning an empty list the reader cannot tell apart from a quiet month.
/// </summary>
public sealed record AnomalyLogDto(
    bool HistoryAvailable,
    string? HistoryUnavailableReason,

    bool DetectionEnabled,

    IReadOnlyList<AnomalyDto> Anomalies,
    LearningStatusDto Learning,

    string? SeededProfile,
    IReadOnlyDictionary<string, UsualLevelDto> Usual)
{
    /// <summary>
    /// Builds the log in one pass over the recorder; learning progress is measured against the
    /// supplied time, so a fixed clock gives a repeatable result.
    /// </summary>
    public static AnomalyLogDto From(
        MetricHistoryRecorderService history, DateTimeOffset now)
    {
        // Detection is tied to history being available, so the reason is only set when both flags
        // are false.
        return new AnomalyLogDto(
            HistoryAvailable: history.IsAvailable,
            HistoryUnavailableReason: history.IsAvailable
                ? null : history.UnavailableReason,
            DetectionEnabled: history.IsAvailable,
            Anomalies: history.GetAnomalies().Select(AnomalyDto.From).ToList(),
            Learning: LearningPeriod.Compute(history.GetCoverage(), now),
            SeededProfile: history.SeededProfile,
            Usual: history.GetUsual().ToDictionary(
                u => u.Key,
                u => new UsualLevelDto(u.Value.Expected, u.Value.Line,
                    AnomalyDto.TierName(u.Value.Tier))));
    }
}
