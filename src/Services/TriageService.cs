using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>The issue monitor's pass: the raw-metric rules over the readings it keeps.</summary>
public static class TriageService
{
    /// <summary>
    /// The temp size is read only once a cleanup measurement exists, so an unmeasured size
    /// raises nothing.
    /// </summary>
    public static IReadOnlyList<DetectedIssue> DeriveWatchIssues(
        BasicSystemInfoDto system,
        PerformanceSampleDto performance,
        DefenderStatusDto? defender,
        ThreatDetectionReportDto? detections,
        Func<long> readTempBytes,
        DateTimeOffset now,
        bool hasTempCleanup,
        SecurityPostureDto? posture) =>
        IssueRules.Evaluate(new IssueInputs(system, performance, defender, detections,
            hasTempCleanup ? readTempBytes() : null, posture));
}
