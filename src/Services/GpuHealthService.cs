/*
 * Rates graphics health from two sources: the device states passed in by the caller, and
 * display-driver events read over the lookback window. A device state can only raise the status,
 * never lower it. "critical" is always assigned outright, while "warning" is assigned only when
 * the status is still "healthy". Each problem found adds one readable flag line. The flag list and
 * the event counts are returned together in one assessment.
 */
using System.Runtime.Versioning;
namespace MelteNo.Core.Services;
public sealed record GpuDeviceHealthState(uint? ConfigManagerErrorCode, string? Status, string? Name = null);
public sealed record GpuHealthAssessment(string Status, IReadOnlyList<string> Flags, int TdrCount, int CustomDriverRecoveryCount, int CustomDeviceFailureCount, bool EventLogAvailable, string? EventLogMessage);
[SupportedOSPlatform("windows")]
public sealed class GpuHealthService
{
    private const string DisplayProvider = "Display";
    private readonly IWindowsEventLogReader _eventLog; private readonly CustomDeceptionEventService? _custom;
    public GpuHealthService(IWindowsEventLogReader eventLog, CustomDeceptionEventService? custom = null) { _eventLog = eventLog; _custom = custom; }
    public GpuHealthAssessment GetAssessment(GpuDeviceHealthState device, GpuHealthOptions options) => GetAssessment([device], options);
    public GpuHealthAssessment GetAssessment(IReadOnlyList<GpuDeviceHealthState> devices, GpuHealthOptions options)
    {
        var after = DateTimeOffset.UtcNow - options.EventLookback;
        var read = _eventLog.ReadProviderEvents(DisplayProvider, after);
        // Local test events come from the display read itself when that read is synthetic.
        // Otherwise they come from the custom source, and a missing custom source gives an empty
        // list, so both test counts become zero.
        var fixture = read.IsSynthetic ? read.Events : (_custom?.Read(after) ?? []);
        // The 4101 count is taken from the display read, while the 2001 and 2002 counts are taken
        // from the test events. With a synthetic read, all three counts come from the same list.
        var tdrs = read.Events.Count(e => e.Id is 4101); var recoveries = fixture.Count(e => e.Id is 2001); var failures = fixture.Count(e => e.Id is 2002);
        var flags = new List<string>(); var status = "healthy";
        foreach (var device in devices)
        {
            // Code 43 forces "critical". Any other positive code gives "warning" unless the status
            // is already worse. A null or zero code adds nothing.
            var label = string.IsNullOrWhiteSpace(device.Name) ? "graphics device" : $"graphics device '{device.Name.Trim()}'"; if (device.ConfigManagerErrorCode is 43) { status = "critical"; flags.Add($"Windows stopped the {label} because it reported a problem (Device Manager code 43)."); } else if (device.ConfigManagerErrorCode is > 0) { if (status == "healthy") status = "warning"; flags.Add($"Windows reported a problem with {label} (Device Manager code {device.ConfigManagerErrorCode})."); }
            if (!string.IsNullOrWhiteSpace(device.Status) && !string.Equals(device.Status, "OK", StringComparison.OrdinalIgnoreCase)) { if (status == "healthy") status = "warning"; flags.Add($"Windows reports {label} status as '{device.Status.Trim()}'."); }
        }
        if (failures > 0) { status = "critical"; flags.Add($"Local test source recorded {failures} graphics device failure{Plural(failures)} in the last {FormatDays(options.EventLookback)}."); }
        // Example: with the default threshold of 3, three 4101 events produce a warning flag, and
        // two produce nothing.
        if (tdrs >= options.TdrWarningCount) { if (status == "healthy") status = "warning"; var source = read.IsSynthetic ? "Local test source recorded recovery of the display driver" : "Windows recovered the display driver"; flags.Add($"{source} {tdrs} time{Plural(tdrs)} in the last {FormatDays(options.EventLookback)}; this may indicate graphics-driver or adapter instability."); }
        if (recoveries > 0) { if (status == "healthy") status = "warning"; flags.Add($"Local test source recorded {recoveries} graphics driver recovery event{Plural(recoveries)} in the last {FormatDays(options.EventLookback)}."); }
        // TdrCount adds the test recoveries to the 4101 count. The event log counts as available
        // whenever the read reports no error text.
        return new(status, flags, tdrs + recoveries, recoveries, failures, string.IsNullOrWhiteSpace(read.Error), read.GetErrorMessage("Windows display-driver event history could not be read; graphics health may be incomplete."));
    }
    /// <summary>
    /// Examples: 7 days gives "7 days"; a lookback of 1.4 days rounds to "1 day"; anything under
    /// half a day still reads "1 day".
    /// </summary>
    private static string FormatDays(TimeSpan lookback) => $"{Math.Max(1, (int)Math.Round(lookback.TotalDays))} day{(lookback.TotalDays >= 1.5 ? "s" : string.Empty)}";
    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}
