using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Defender's threat detections, each joined with its catalog entry for name and severity, and
/// how many are still active. Cached briefly: the endpoint, snapshot and issue rules all ask.
/// </summary>
public sealed class ThreatDetectionService
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);
    /// <summary>The newest detections listed; the counts cover them all.</summary>
    private const int MaxListed = 50;
    private const string WmiSource = "MSFT_MpThreatDetection";

    private readonly Func<CancellationToken, Task<RawThreatReport>>? _read;
    private readonly TimeProvider _timeProvider;
    private readonly InvalidatableCache<ThreatDetectionReportDto> _cache;

    public ThreatDetectionService()
        : this(OperatingSystem.IsWindows() ? WindowsThreatDetectionReader.ReadAsync : null, null)
    {
    }

    /// <summary>Takes the raw reader; without one the report is unavailable.</summary>
    internal ThreatDetectionService(Func<CancellationToken, Task<RawThreatReport>>? read, TimeProvider? timeProvider)
    {
        _read = read;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _cache = new InvalidatableCache<ThreatDetectionReportDto>(DefaultTtl, _timeProvider, r => r.CollectedAt);
    }

    public Task<ThreatDetectionReportDto> GetAsync(CancellationToken cancellationToken)
        => _cache.GetAsync(CollectAsync, cancellationToken);

    /// <summary>Drops the cached report so the next read asks Defender again.</summary>
    public void Invalidate() => _cache.Invalidate();

    private async Task<ThreatDetectionReportDto> CollectAsync(CancellationToken cancellationToken)
    {
        if (_read is null)
        {
            return new ThreatDetectionReportDto("unavailable", false, 0, 0, Array.Empty<ThreatDetectionDto>(),
                "Threat detections are only read from Microsoft Defender on Windows.", _timeProvider.GetUtcNow());
        }

        var raw = await _read(cancellationToken).ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();
        if (!raw.DefenderAvailable)
        {
            return new ThreatDetectionReportDto(WmiSource, false, 0, 0, Array.Empty<ThreatDetectionDto>(),
                raw.Error is null
                    ? "Microsoft Defender's detections could not be read."
                    : $"Microsoft Defender's detections could not be read: {raw.Error}",
                now);
        }

        // Id 0 stands for a missing ThreatID and joins nothing.
        var catalog = raw.Threats.Where(t => t.ThreatId != 0)
            .GroupBy(t => t.ThreatId).ToDictionary(g => g.Key, g => g.First());
        var detections = raw.Detections
            .Select(d =>
            {
                var threat = d.ThreatId != 0 && catalog.TryGetValue(d.ThreatId, out var t) ? t : null;
                return new ThreatDetectionDto(
                    ThreatName: threat?.ThreatName,
                    Severity: Severity(threat?.SeverityId),
                    Status: Status(d.StatusId),
                    // The detection's own status decides; only an unknown one falls back to the
                    // catalog's flag, which covers every detection of the threat.
                    Active: StatusActive(d.StatusId) ?? threat?.IsActive ?? false,
                    DetectedAt: d.DetectedAt);
            })
            .OrderByDescending(d => d.DetectedAt)
            .ToList();
        var active = detections.Count(d => d.Active);

        return new ThreatDetectionReportDto(WmiSource, true, active, detections.Count,
            detections.Take(MaxListed).ToList(),
            active == 0 ? "No active threats." : $"{active} active threat(s).",
            now);
    }

    /// <summary>MSFT_MpThreat SeverityID: 1 low, 2 moderate, 4 high, 5 severe.</summary>
    private static string Severity(int? id) => id switch
    {
        1 => ThreatSeverities.Low,
        2 => ThreatSeverities.Moderate,
        4 => ThreatSeverities.High,
        5 => ThreatSeverities.Severe,
        _ => ThreatSeverities.Unknown,
    };

    /// <summary>MSFT_MpThreatDetection ThreatStatusID 1 to 6; the failure codes (100 and up) and
    /// 0 have no status of their own.</summary>
    private static string Status(int? id) => id switch
    {
        1 => ThreatStatuses.Detected,
        2 => ThreatStatuses.Cleaned,
        3 => ThreatStatuses.Quarantined,
        4 => ThreatStatuses.Removed,
        5 => ThreatStatuses.Allowed,
        6 => ThreatStatuses.Blocked,
        _ => ThreatStatuses.Unknown,
    };

    /// <summary>Detected, or a quarantine, removal or block that failed (102, 103, 107), leaves the
    /// threat active; a settled status does not; anything else is not known here.</summary>
    private static bool? StatusActive(int? id) => id switch
    {
        1 or 102 or 103 or 107 => true,
        2 or 3 or 4 or 5 or 6 => false,
        _ => null,
    };
}
