/*
 * Builds a memory-health assessment from firmware error records supplied by an injected reader and
 * from events read from an optional custom event service, all limited to one lookback window.
 * Firmware errors are split by ErrorInfo code and correctability into correctable, uncorrectable,
 * unknown-correctability and undated groups, while custom events are counted by event ID. Those
 * counts set a status of healthy, warning or critical and add readable flags. The options class
 * holds the lookback as a day count with default, minimum and maximum constants.
 */
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

public sealed class MemoryHealthOptions
{
    public const int DefaultErrorLookbackDays = 7;
    public const int MinimumErrorLookbackDays = 1;
    public const int MaximumErrorLookbackDays = 30;

    /// <summary>
    /// Computed on every read, so it follows ErrorLookbackDays; the default 7 gives a seven-day
    /// span.
    /// </summary>
    public TimeSpan ErrorLookback => TimeSpan.FromDays(ErrorLookbackDays);
    public int ErrorLookbackDays { get; init; } = DefaultErrorLookbackDays;
}

[SupportedOSPlatform("windows")]
public sealed class MemoryHealthService
{
    private readonly IMemoryHealthReader _reader;
    /// <summary>
    /// When null, no custom events are read and both custom counts stay zero.
    /// </summary>
    private readonly CustomDeceptionEventService? _custom;

    public MemoryHealthService(
        IMemoryHealthReader reader,
        CustomDeceptionEventService? custom = null)
    {
        _reader = reader;
        _custom = custom;
    }

    /// <summary>
    /// Reads firmware data once, filters and counts it against a single cutoff, then raises the
    /// status step by step, so a later, milder finding never lowers an earlier, stronger one.
    /// </summary>
    public MemoryHealthAssessment GetAssessment(TimeSpan lookback)
    {
        var firmware = _reader.ReadMemoryHealth();
        // One cutoff is shared by the firmware filter and the custom read, so both sources cover
        // the same window.
        var since = DateTimeOffset.UtcNow - lookback;
        // Falls back to an empty array, so the custom counts below are zero without a null check.
        var events = _custom?.Read(since) ?? Array.Empty<global::MelteNo.Core.Services.WindowsEventLogEntry>();

        // Errors failing this code filter, including those with a null ErrorInfo, are ignored in
        // every count.
        var reportedErrors = firmware.Errors
            .Where(IsReportedMemoryError)
            .ToArray();
        // Dated errors older than the cutoff are dropped entirely and raise no flag.
        var recentReportedErrors = reportedErrors
            .Where(error => error.OccurredAt.HasValue && error.OccurredAt.Value >= since)
            .ToArray();
        // Undated errors are kept apart because they cannot be placed inside or outside the
        // window.
        var undatedReportedErrors = reportedErrors
            .Where(error => !error.OccurredAt.HasValue)
            .ToArray();

        var recentCorrectable = recentReportedErrors.Count(IsCorrectable);
        var recentUncorrectable = recentReportedErrors.Count(IsUncorrectable);
        var customCorrectable = events.Count(e => e.Id == 1001);
        var customUncorrectable = events.Count(e => e.Id == 1002);
        // The correctable and uncorrectable tests never both hold for one record, so this
        // remainder is never negative; for example, five recent errors with two correctable and
        // one uncorrectable leave two of unknown correctability.
        var firmwareCorrectionUnknown = recentReportedErrors.Length
            - recentCorrectable
            - recentUncorrectable;

        var flags = new List<string>();
        var status = "healthy";

        // Any uncorrectable error from either source makes the status critical, which the later
        // checks cannot downgrade.
        if (recentUncorrectable + customUncorrectable > 0)
        {
            status = "critical";
            if (recentUncorrectable > 0)
            {
                flags.Add($"Firmware recorded {recentUncorrectable} uncorrectable memory error{Plural(recentUncorrectable)} in the last {FormatDays(lookback)}");
            }
            if (customUncorrectable > 0)
            {
                flags.Add($"Local test source recorded {customUncorrectable} uncorrectable memory error{Plural(customUncorrectable)} in the last {FormatDays(lookback)}");
            }
        }

        if (recentCorrectable + customCorrectable > 0)
        {
            // Warning is applied only while the status is still healthy, so a critical result is
            // kept.
            if (status == "healthy")
                status = "warning";
            if (recentCorrectable > 0)
            {
                flags.Add($"Firmware recorded {recentCorrectable} corrected memory error{Plural(recentCorrectable)} in the last {FormatDays(lookback)}");
            }
            if (customCorrectable > 0)
            {
                flags.Add($"Local test source recorded {customCorrectable} corrected memory error{Plural(customCorrectable)} in the last {FormatDays(lookback)}");
            }
        }

        if (firmwareCorrectionUnknown > 0)
        {
            if (status == "healthy")
                status = "warning";
            flags.Add($"Firmware recorded {firmwareCorrectionUnknown} memory error{Plural(firmwareCorrectionUnknown)} with unknown correctability in the last {FormatDays(lookback)}");
        }

        // A single undated error is enough for a warning, whatever the window length.
        if (undatedReportedErrors.Length > 0)
        {
            if (status == "healthy")
                status = "warning";
            flags.Add("Firmware reports a memory error without a timestamp; its recency could not be assessed.");
        }

        // Distinct collapses codes that share a label, so 0 and 9 both yield one "Not reported"
        // entry.
        var modes = firmware.ErrorCorrectionTypes
            .Select(DescribeErrorCorrection)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // The total counts include custom events, and the Custom fields give that share
        // separately; firmware is treated as available when its Error text is null or whitespace.
        return new MemoryHealthAssessment(
            Status: status,
            Flags: flags,
            CorrectableErrorCount: recentCorrectable + customCorrectable,
            UncorrectableErrorCount: recentUncorrectable + customUncorrectable,
            CustomCorrectableErrorCount: customCorrectable,
            CustomUncorrectableErrorCount: customUncorrectable,
            ErrorCorrectionModes: modes,
            FirmwareHealthAvailable: string.IsNullOrWhiteSpace(firmware.Error),
            FirmwareHealthMessage: string.IsNullOrWhiteSpace(firmware.Error)
                ? null
                : "Firmware memory-health details could not be fully read; the assessment may be incomplete.");
    }

    /// <summary>
    /// Accepts codes 1 through 14 except 3; a null ErrorInfo does not match the pattern.
    /// </summary>
    private static bool IsReportedMemoryError(MemoryErrorRecord error)
        => error.ErrorInfo is >= 1 and <= 14 and not 3;

    /// <summary>
    /// An explicit Correctable value wins; only when it is null do codes 6, 12 and 13 count as
    /// correctable.
    /// </summary>
    private static bool IsCorrectable(MemoryErrorRecord error)
        => error.Correctable ?? error.ErrorInfo is 6 or 12 or 13;

    /// <summary>
    /// Needs ErrorInfo of at least 4, then either an explicit false or, when Correctable is null,
    /// code 14.
    /// </summary>
    private static bool IsUncorrectable(MemoryErrorRecord error)
        => error.ErrorInfo is >= 4
            && (error.Correctable is false
                || (error.Correctable is null && error.ErrorInfo is 14));

    /// <summary>
    /// Any value not listed, including 0, is reported as "Not reported".
    /// </summary>
    public static string DescribeErrorCorrection(ushort value) => value switch
    {
        1 => "Other",
        2 => "Unknown",
        3 => "None",
        4 => "Parity",
        5 => "Single-bit ECC",
        6 => "Multi-bit ECC",
        7 => "CRC",
        _ => "Not reported"
    };

    private static string FormatDays(TimeSpan lookback)
    {
        // Rounds to whole days with a minimum of one; Math.Round rounds halves to even, so 2.5
        // days shows as 2.
        var days = Math.Max(1, (int)Math.Round(lookback.TotalDays));
        // The suffix is based on the unrounded value: 1.4 days gives "1 day", and 1.5 days rounds
        // to 2 and gives "2 days".
        return $"{days} day{(lookback.TotalDays >= 1.5 ? "s" : string.Empty)}";
    }

    private static string Plural(int count)
        => count != 1 ? "s" : string.Empty;
}

public sealed record MemoryHealthAssessment(
    string Status,
    IReadOnlyList<string> Flags,
    int CorrectableErrorCount,
    int UncorrectableErrorCount,
    int CustomCorrectableErrorCount,
    int CustomUncorrectableErrorCount,
    IReadOnlyList<string> ErrorCorrectionModes,
    bool FirmwareHealthAvailable,
    string? FirmwareHealthMessage);

public sealed record MemoryErrorRecord(
    ushort? ErrorInfo,
    bool? Correctable,
    DateTimeOffset? OccurredAt);
