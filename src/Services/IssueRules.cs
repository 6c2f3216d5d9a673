using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The already-collected inputs the issue rules may consult. Deliberately collected-data-only — never a
/// live WMI/QuerySecurityPolicy call — so the whole bundle stays pure and deterministic.
/// <see cref="Detections"/> is null BEFORE the threat-detection load settles instead of a
/// fabricated full report; <see cref="TempBytes"/> is null when not yet measured.
/// </summary>
public sealed record IssueInputs(
    BasicSystemInfoDto? System,
    PerformanceSampleDto? Performance,
    DefenderStatusDto? Defender,
    ThreatDetectionReportDto? Detections,
    long? TempBytes,
    // Null = not classified yet, which means "don't let antivirus questions stand aside": the
    // protection check still fires when the posture itself is unclassified.
    SecurityPostureDto? Posture = null);

/// <summary>
/// The raw-metric rules, evaluated server-side from already-available data.
/// Pure and stateless — idempotent by construction.
/// </summary>
public static class IssueRules
{
    private const double GiB = 1024d * 1024d * 1024d;

    public static IReadOnlyList<DetectedIssue> Evaluate(IssueInputs inputs)
    {
        var issues = new List<DetectedIssue>();
        var detections = inputs.Detections;
        // A report that is unavailable or not yet loaded raises nothing, even if its count is
        // positive.
        if (detections is { Available: true, ActiveCount: > 0 })
        {
            issues.Add(new DetectedIssue("threats-active", "threatsActive", "security",
                "critical", AutoFixable: false, WindowsSecurityPage: "scan",
                Params: Params(("count", detections.ActiveCount))));
        }
        var system = inputs.System;
        if (system is not null)
        {
            var totalGib = system.TotalMemoryBytes / GiB;
            // Clamped at zero so an available figure above the total can't give a negative
            // percentage.
            var usedGib = Math.Max(0d, totalGib - system.AvailableMemoryBytes / GiB);
            // With 16 GiB total and 2 GiB available, use is 87.5%, which is a warning. Above 90%
            // it becomes critical.
            var memoryPercent = totalGib > 0d ? usedGib / totalGib * 100d : 0d;
            if (memoryPercent > 90d)
            {
                issues.Add(new DetectedIssue("memory-critical", "memoryCritical", "performance",
                    "critical", false,
                    WindowsSecurityPage: null, Params: Params(("percent", Math.Round(memoryPercent, 1)))));
            }
            else if (memoryPercent > 80d)
            {
                issues.Add(new DetectedIssue("memory-high", "memoryHigh", "performance", "warning",
                    false, WindowsSecurityPage: null, Params: Params(("percent", Math.Round(memoryPercent, 1)))));
            }
            // Cloud-provider drives are skipped. Their reported sizes don't describe local free
            // space.
            foreach (var drive in system.Drives.Where(d => d.CloudProvider is null))
            {
                var totalGb = drive.TotalBytes / GiB;
                var freeGb = drive.AvailableBytes / GiB;
                // A zero-sized drive yields 0%, never a division by zero. With 500 GiB total and
                // 40 GiB free, used is 92%, so the issue is critical.
                var usedPercent = totalGb > 0d ? (totalGb - freeGb) / totalGb * 100d : 0d;
                if (usedPercent > 90d)
                {
                    // The drive name is part of the id so each full drive gets its own ignorable
                    // issue, not one shared entry.
                    issues.Add(new DetectedIssue($"disk-critical-{drive.Name}", "diskCritical",
                        "storage", "critical", AutoFixable: true,
                        WindowsSecurityPage: null, Params: Params(("free", Math.Round(freeGb, 1)), ("drive", drive.Name))));
                }
                else if (usedPercent > 80d)
                {
                    issues.Add(new DetectedIssue($"disk-warning-{drive.Name}", "diskWarning",
                        "storage", "warning", AutoFixable: true,
                        WindowsSecurityPage: null, Params: Params(("percent", Math.Round(usedPercent, 1)), ("drive", drive.Name))));
                }
            }
        }
        // The threshold is 2 GiB in bytes. An unmeasured (null) size never raises the issue.
        if (inputs.TempBytes is { } tempBytes && tempBytes > 2 * GiB)
        {
            issues.Add(new DetectedIssue("temp-large", "tempLarge", "storage", "warning",
                AutoFixable: true,
                WindowsSecurityPage: null, Params: Params(("gb", Math.Round(tempBytes / GiB, 1)))));
        }
        var defender = inputs.Defender;
        // null-safe: before the posture is known, don't hold the Defender question back.
        if (defender is not null && !DefenderStandsAside(inputs.Posture))
        {
            // RealTimeProtectionEnabled is compared to false explicitly, so an unknown (null)
            // state on an available Defender raises nothing. Only an unreadable Defender falls
            // through to the warning.
            if (defender.Available && defender.RealTimeProtectionEnabled == false)
            {
                issues.Add(new DetectedIssue("defender-rtp-off", "defenderRtpOff", "security",
                    "critical", false, WindowsSecurityPage: "settings",
                    Params: Params()));
            }
            else if (!defender.Available)
            {
                issues.Add(new DetectedIssue("defender-unavailable", "defenderUnreadable", "security",
                    "warning", false, "scan",
                    defender.Message is { } message ? Params(("message", message)) : Params()));
            }
        }
        // Only raised with a passing sustained-load window — never a 3-second spot reading.
        if (inputs.Performance is { CpuAvailable: true, CpuSustainedHighUsage: true } perf)
        {
            issues.Add(new DetectedIssue("cpu-sustained-high", "cpuSustained", "performance",
                "warning", false,
                WindowsSecurityPage: null, Params: Params(
                    ("average", Math.Round(perf.CpuSustainedAveragePercent, 1)),
                    ("samples", perf.CpuSustainedSampleCount))));
        }
        return issues;
    }

    /// <summary>
    /// Defender stands aside only when the posture was read and lists an enabled, active, non-stale
    /// antivirus that isn't Defender itself. A passive or stale third-party entry, or an unreadable
    /// posture, keeps the Defender check live.
    /// </summary>
    public static bool DefenderStandsAside(SecurityPostureDto? posture) =>
        posture is { Available: true } &&
        posture.Products.Any(p => p.Type == "antivirus" && p.Enabled == true &&
            !p.IsPassive && !p.RegistrationStale && !p.IsDefender);

    /// <summary>
    /// Duplicate keys would throw, so each call must pass distinct keys.
    /// </summary>
    private static IReadOnlyDictionary<string, object> Params(
        params (string Key, object Value)[] values) => values.ToDictionary(v => v.Key, v => v.Value);
}
