using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Each value is the status text Windows firmware reports. A blank value or "OK" adds no flag,
/// "Error" makes the assessment critical, and any other text makes it a warning.
/// </summary>
public sealed record MotherboardFirmwareState(
    string BaseBoardStatus,
    string BiosStatus);

public sealed class MotherboardHealthOptions
{
    public const int DefaultEventLookbackDays = 7;
    public const int MinimumEventLookbackDays = 1;
    public const int MaximumEventLookbackDays = 30;

    public const int DefaultUnexpectedShutdownWarningCount = 3;

    public const int MinimumUnexpectedShutdownWarningCount = 2;
    public const int MaximumUnexpectedShutdownWarningCount = 20;

    /// <summary>How far back the bug-check (blue screen) history is read. Deliberately fixed and independent
    /// of <see cref="EventLookbackDays"/>: whatever the restart lookback is set to, the blue-screen window
    /// does not shrink with it.</summary>
    public const int BlueScreenLookbackDays = 30;

    public int EventLookbackDays { get; init; } = DefaultEventLookbackDays;

    public int UnexpectedShutdownWarningCount { get; init; } = DefaultUnexpectedShutdownWarningCount;

    public TimeSpan EventLookback => TimeSpan.FromDays(EventLookbackDays);

    public static TimeSpan BlueScreenLookback => TimeSpan.FromDays(BlueScreenLookbackDays);
}

[SupportedOSPlatform("windows")]
public sealed class MotherboardHealthService
{
    private const string KernelPowerProvider = "Microsoft-Windows-Kernel-Power";
    private const string BugCheckProvider = "Microsoft-Windows-WER-SystemErrorReporting";

    // 1001 is the WER report the system wrote about the crash that preceded this boot. Kernel-Power 41
    // on its own only says the machine lost power without warning - most often a power cut, not a BSOD -
    // so the monitor must merge the two rather than treat every 41 as a Blue Screen of Death.
    private const int BugCheckEventId = 1001;

    // Caps the record list, so a badly crash-looping machine cannot make the agent serialize an
    // unbounded report.
    private const int MaxBlueScreens = 10;

    // How far apart a 41 and a 1001 can sit and still describe the same crash. The 41 is written on the
    // NEXT boot, so its timestamp and the 1001's are not equal. Far tighter than the 30-day history window.
    private static readonly TimeSpan SameStopWindow = TimeSpan.FromMinutes(15);

    private readonly IWindowsEventLogReader _eventLog;

    private readonly CustomDeceptionEventService? _custom;

    public MotherboardHealthService(IWindowsEventLogReader eventLog) : this(eventLog, null)
    {
    }

    public MotherboardHealthService(IWindowsEventLogReader eventLog, CustomDeceptionEventService? custom)
    {
        _eventLog = eventLog;
        _custom = custom;
    }

    public MotherboardHealthAssessment GetAssessment(
        MotherboardFirmwareState firmware,
        MotherboardHealthOptions options)
    {
        var now = DateTimeOffset.UtcNow;
        var countSince = now - options.EventLookback;
        // One Kernel-Power read must serve both windows, so it reaches back to the longer of the
        // two. For example, with a 7-day lookback the read covers 30 days, but only the last 7 are
        // counted as restarts.
        var blueScreenLookback = MotherboardHealthOptions.BlueScreenLookback > options.EventLookback
            ? MotherboardHealthOptions.BlueScreenLookback
            : options.EventLookback;

        var readResult = _eventLog.ReadProviderEvents(KernelPowerProvider, now - blueScreenLookback);

        // A 41 with no timestamp cannot be placed outside the window, so it is counted.
        var unexpectedRestarts = readResult.Events
            .Where(entry => entry.Id == 41 && (entry.TimeCreated is not { } timestamp || timestamp >= countSince))
            .ToList();
        var unexpectedShutdownCount = unexpectedRestarts.Count;
        // Synthetic events carry no real shutdown data, so they yield no power-button holds and no
        // blue-screen history.
        var powerButtonHoldCount = readResult.IsSynthetic
            ? 0
            : unexpectedRestarts.Count(PowerButtonWasHeld);

        var blueScreenHistory = readResult.IsSynthetic
            ? new BlueScreenHistory([], 0, false)
            : ReadBlueScreens(readResult, now - blueScreenLookback);

        // A synthetic read also supplies the test events; a real run reads them from the custom source.
        var customReport = readResult.IsSynthetic
            ? readResult.Events.Where(entry => entry.TimeCreated is not { } timestamp || timestamp >= countSince).ToList()
            : (_custom?.Read(options.EventLookback) ?? Array.Empty<WindowsEventLogEntry>());

        var instabilityEvents = customReport.Where(entry => entry.Id == 4001).ToList();
        var hardResetFailures = customReport.Where(entry => entry.Id == 4002).ToList();

        var flags = new List<string>();
        var status = "healthy";

        // Firmware is rated first. Later checks only raise "healthy" to "warning", so they can
        // never lower a "critical" set here.
        AddFirmwareStatus("motherboard", firmware.BaseBoardStatus, flags, ref status);
        AddFirmwareStatus("BIOS", firmware.BiosStatus, flags, ref status);

        // A hard-reset failure makes the result critical regardless of any earlier status.
        if (hardResetFailures.Count > 0)
        {
            status = "critical";
            flags.Add(
                $"Local test source recorded {hardResetFailures.Count} motherboard firmware failure{Plural(hardResetFailures.Count)} in the last {FormatDays(options.EventLookback)}.");
        }

        if (instabilityEvents.Count > 0)
        {
            if (status == "healthy")
            {
                status = "warning";
            }

            flags.Add(
                $"Local test source recorded {instabilityEvents.Count} motherboard instability event{Plural(instabilityEvents.Count)} in the last {FormatDays(options.EventLookback)}.");
        }

        if (unexpectedShutdownCount >= options.UnexpectedShutdownWarningCount)
        {
            if (status == "healthy")
            {
                status = "warning";
            }

            flags.Add(
                $"{readResult.SourceLabel} recorded {unexpectedShutdownCount} unexpected shutdown or restart event{Plural(unexpectedShutdownCount)} in the last {FormatDays(options.EventLookback)}. Investigate power, drivers, and hardware; this event does not identify the motherboard as the cause.");
        }

        // The restart count is still reported when the read failed. This flag tells the caller
        // that a zero may mean the history was unreadable.
        var eventHistoryAvailable = string.IsNullOrWhiteSpace(readResult.Error);
        var eventReadError = readResult.GetErrorMessage(
            "Windows unexpected-restart event history could not be read; motherboard health may be incomplete.");

        return new MotherboardHealthAssessment(
            status,
            flags,
            unexpectedShutdownCount,
            instabilityEvents.Count,
            hardResetFailures.Count,
            eventHistoryAvailable,
            eventReadError,
            powerButtonHoldCount,
            blueScreenHistory.Records,
            blueScreenHistory.Count,
            blueScreenHistory.Available,
            Math.Max(1, (int)Math.Round(blueScreenLookback.TotalDays)));
    }

    /// <summary>True when the previous shutdown was a hold of the power button, which Windows can mistake
    /// for a sudden power loss.</summary>
    private static bool PowerButtonWasHeld(WindowsEventLogEntry entry)
    {
        var data = entry.Data;
        if (data is null)
        {
            return false;
        }

        // Either signal is enough: an explicit long-press flag set to true, or a non-zero
        // power-button timestamp.
        return (data.TryGetValue("LongPowerButtonPressDetected", out var held) && bool.TryParse(held, out var detected) && detected)
               || (data.TryGetValue("PowerButtonTimestamp", out var timestamp) && ulong.TryParse(timestamp, out var value) && value != 0);
    }

    /// <summary>Reads the stop codes Windows itself wrote, from the WER bug-check reports and from the
    /// Kernel-Power 41 events.</summary>
    /// <remarks>
    /// A bug-check exit and a loss of power write an identical 41 apart from its code, and WER does not
    /// always file a 1001, so both sources are read. A 41 that matches a report of the same code within
    /// <see cref="SameStopWindow"/> is counted only once.
    /// </remarks>
    private BlueScreenHistory ReadBlueScreens(WindowsEventLogReadResult powerEvents, DateTimeOffset since)
    {
        var wer = _eventLog.ReadProviderEvents(BugCheckProvider, since);
        var powerAvailable = string.IsNullOrWhiteSpace(powerEvents.Error);
        // A synthetic WER read is ignored, so only real reports can claim a 41.
        var werAvailable = !wer.IsSynthetic && string.IsNullOrWhiteSpace(wer.Error);

        var collected = new List<BlueScreenRecord>();

        if (werAvailable)
        {
            foreach (var entry in wer.Events.Where(e => e.Id == BugCheckEventId))
            {
                // param1 is the stop code printed on the screen. The remaining parameters are ignored.
                if (entry.Data is { } data
                    && data.TryGetValue("param1", out var text)
                    && BugCheckCodes.TryParseReported(text, out var code))
                {
                    collected.Add(new BlueScreenRecord(code, BugCheckCodes.NameOf(code), entry.TimeCreated));
                }
            }
        }

        if (powerAvailable)
        {
            // This working copy lets each WER report absorb at most one 41. A second 41 with the
            // same code is recorded as a separate stop.
            var unclaimed = collected.ToList();

            foreach (var entry in powerEvents.Events.Where(e => e.Id == 41))
            {
                if (entry.Data is not { } data
                    || !data.TryGetValue("BugcheckCode", out var text)
                    || !uint.TryParse(text, out var code)
                    || code == 0)
                {
                    // Zero is the ordinary 41: the writer had no stop to report. It is not "unknown".
                    continue;
                }

                // If either side has no timestamp, a matching code alone is treated as the same
                // crash.
                var matchIndex = unclaimed.FindIndex(record =>
                    record.Code == code
                    && (record.At is not { } heard
                        || entry.TimeCreated is not { } written
                        || (heard - written).Duration() <= SameStopWindow));

                if (matchIndex >= 0)
                {
                    unclaimed.RemoveAt(matchIndex);
                    continue;
                }

                collected.Add(new BlueScreenRecord(code, BugCheckCodes.NameOf(code), entry.TimeCreated));
            }
        }

        // Records without a timestamp sort last.
        var ordered = collected
            .OrderByDescending(record => record.At ?? DateTimeOffset.MinValue)
            .ToList();

        // A source that could not be read says so; an empty list then means "we do not know", never
        // "this machine has never crashed".
        return new(ordered.Take(MaxBlueScreens).ToList(), ordered.Count, werAvailable || powerAvailable);
    }

    private static void AddFirmwareStatus(string component, string value, List<string> flags, ref string status)
    {
        // A blank firmware status is treated the same as "OK" and raises nothing.
        if (string.IsNullOrWhiteSpace(value)
            || string.Equals(value, "OK", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // "Error" is matched case-insensitively and always sets critical, even over an earlier
        // warning.
        if (string.Equals(value, "Error", StringComparison.OrdinalIgnoreCase))
        {
            status = "critical";
            flags.Add($"Windows firmware reports the {component} status as 'Error'.");
            return;
        }

        if (status == "healthy")
        {
            status = "warning";
        }

        flags.Add($"Windows firmware reports the {component} status as '{value.Trim()}'.");
    }

    private static string FormatDays(TimeSpan lookback)
    {
        // For example, 1.4 days formats as "1 day", 1.5 days as "2 days", and 0.2 days as "1 day".
        var days = Math.Max(1, (int)Math.Round(lookback.TotalDays));
        return $"{days} day{(lookback.TotalDays >= 1.5 ? "s" : string.Empty)}";
    }

    private static string Plural(int count) => count == 1 ? string.Empty : "s";

    private sealed record BlueScreenHistory(IReadOnlyList<BlueScreenRecord> Records, int Count, bool Available);
}
