namespace MelteNo.Core.Models;

/// <summary>Recent per-process history: how many samples were taken over how many seconds, and the processes seen.</summary>
public sealed record ProcessHistoryDto(
    int SampleCount,
    int WindowSeconds,
    IReadOnlyList<ProcessHistoryEntryDto> Processes);

/// <summary>
/// A computed reporting period: its bounds, whether history was available (with a message
/// when not), coverage, the per-metric figures, trend and hour-of-day rows, volumes,
/// size change, hogs, issues and the last storage scans.
/// </summary>
public sealed record ReportSummaryDto(
    string Period,
    DateTimeOffset From,
    DateTimeOffset Until,
    bool HistoryAvailable,
    string? Message,
    ReportCoverageDto Coverage,
    ReportMetricDto Cpu,
    ReportMetricDto Memory,
    ReportMetricDto Download,
    ReportMetricDto Upload,
    ReportMetricDto Latency,
    IReadOnlyList<ReportBucketDto> Buckets,
    IReadOnlyList<ReportHourOfDayDto> HourOfDay,
    IReadOnlyList<ReportVolumeDto> Volumes,
    ReportChangeDto TempSize,
    ReportHogsDto Hogs,
    IReadOnlyList<ReportIssueDto> Issues,
    IReadOnlyList<StorageLastScanDto> LastScans);

/// <summary>
/// Average and peak over one period, the time of the peak (nullable) and the display
/// unit the figures are given in.
/// </summary>
public sealed record ReportMetricDto(
    double Average,
    double Peak,
    DateTimeOffset? PeakAt,
    string Unit);

/// <summary>
/// When the recorded history started (nullable), how many minutes of the period were
/// monitored, and the period's length in minutes.
/// </summary>
public sealed record ReportCoverageDto(
    DateTimeOffset? HistoryStartedAt,
    long MonitoredMinutes,
    long PeriodMinutes);
