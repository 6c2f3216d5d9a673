/*
 * Reads events for one provider from the System log, or from another named log, within a lookback
 * window, and defines the health-assessment record and the lookback options. WindowsEventLogReader
 * builds an XPath query from a quoted provider name and an elapsed-time bound, reads the records
 * newest first, and keeps only a fixed set of named Data fields from each event. Access errors and
 * event-log errors are not thrown; they come back as an empty event list with the exception
 * message in Error. Callers turn Error into display text through GetErrorMessage, which replaces
 * the Windows message for synthetic sources.
 */
using System.Diagnostics.Eventing.Reader;

using System.Xml;
using System.Xml.Linq;

namespace MelteNo.Core.Services;

public sealed record CpuHealthAssessment(
    string Status,
    IReadOnlyList<string> Flags,
    int FatalWheaCount,
    int CorrectedWheaCount,
    int FirmwareThrottlingCount,
    int CustomFirmwareThrottlingCount,
    bool EventLogAvailable,
    string EventLogMessage);

public sealed class CpuHealthOptions
{
    public const int DefaultEventLookbackDays = 7;
    public const int MinimumEventLookbackDays = 1;
    public const int MaximumEventLookbackDays = 30;

    /// <summary>
    /// Computed from EventLookbackDays on every read, so the default of 7 gives a 7-day span; the
    /// minimum and maximum constants are not applied here.
    /// </summary>
    public TimeSpan EventLookback => TimeSpan.FromDays(EventLookbackDays);
    public int EventLookbackDays { get; init; } = DefaultEventLookbackDays;
}

public interface IWindowsEventLogReader
{
    WindowsEventLogReadResult ReadProviderEvents(string providerName, DateTimeOffset since);

    /// <summary>
    /// Default body for readers that implement only the provider overload: the System log, matched
    /// case-insensitively, is forwarded, and any other log name gets an empty list with an
    /// explanatory Error instead of an exception.
    /// </summary>
    public WindowsEventLogReadResult ReadProviderEvents(string logName, string providerName, DateTimeOffset since)
        => string.Equals(logName, "System", StringComparison.OrdinalIgnoreCase)
            ? ReadProviderEvents(providerName, since)
            : new WindowsEventLogReadResult(Array.Empty<WindowsEventLogEntry>(), $"The '{logName}' event log is not available from this event-log reader.");
}

public sealed record WindowsEventLogReadResult(
    IReadOnlyList<WindowsEventLogEntry> Events,
    string? Error = null)
{
    /// <summary>
    /// Marks results from a non-Windows source, which changes both SourceLabel and the message that
    /// GetErrorMessage returns.
    /// </summary>
    public bool IsSynthetic { get; init; }
    public string SourceLabel => IsSynthetic ? "Local test source" : "Windows";
    /// <summary>
    /// Returns null when Error is null or whitespace, otherwise a fixed message for synthetic
    /// results or the caller-supplied windowsMessage.
    /// </summary>
    public string? GetErrorMessage(string windowsMessage) => string.IsNullOrWhiteSpace(Error)
        ? null
        : IsSynthetic ? "Custom log source event history could not be read; synthetic health evidence is unavailable." : windowsMessage;
}

public sealed record WindowsEventLogEntry(
    int Id,
    long? Keywords,
    string? ErrorSource = null,
    DateTimeOffset? TimeCreated = null,
    IReadOnlyDictionary<string, string>? Data = null);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsEventLogReader : IWindowsEventLogReader
{
    /// <summary>
    /// Only Data elements with these names survive ExtractNamedData, and the names match regardless
    /// of case.
    /// </summary>
    internal static readonly IReadOnlySet<string> KeptData = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ErrorSource",
        "BugcheckCode",
        "PowerButtonTimestamp",
        "LongPowerButtonPressDetected",
        "param1"
    };

    public WindowsEventLogReadResult ReadProviderEvents(string providerName, DateTimeOffset since)
        => ReadProviderEvents("System", providerName, since);

    public WindowsEventLogReadResult ReadProviderEvents(string logName, string providerName, DateTimeOffset since)
    {
        // A since value in the future gives a negative span, which is clamped to 0 so the query
        // still has a valid bound; since one hour ago gives 3600000.
        var elapsed = DateTimeOffset.UtcNow - since;
        var elapsedMilliseconds = Math.Max(0L, (long)elapsed.TotalMilliseconds);
        var providerLiteral = ToQueryLiteral(providerName);
        // Null means the name contains both kinds of quote and cannot be quoted, so no query is
        // run.
        if (providerLiteral == null)
        {
            return new WindowsEventLogReadResult(Array.Empty<WindowsEventLogEntry>(), "The provider name cannot be used in an event log query.");
        }

        // timediff(@SystemTime) is how many milliseconds ago each event was written, so this keeps
        // only events at or after since.
        var query = $"*[System[Provider[@Name={providerLiteral}] and TimeCreated[timediff(@SystemTime) <= {elapsedMilliseconds}]]]";

        try
        {
            // ReverseDirection returns the newest events first.
            var eventQuery = new EventLogQuery(logName, PathType.LogName, query)
            {
                ReverseDirection = true,
                TolerateQueryErrors = true
            };
            using var reader = new EventLogReader(eventQuery);
            var events = new List<WindowsEventLogEntry>();
            while (reader.ReadEvent() is { } record)
            {
                /// <summary>
                /// Each record is disposed once its fields are copied.
                /// </summary>
                using (record)
                {
                    var data = ExtractNamedData(record);
                    // ErrorSource comes from the kept Data fields, so it is null when the event
                    // has no such field.
                    events.Add(new(record.Id, record.Keywords, data.TryGetValue("ErrorSource", out var source) ? source : null,
                        record.TimeCreated is { } created ? new DateTimeOffset(created) : null, data));
                }
            }

            return new WindowsEventLogReadResult(events);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new WindowsEventLogReadResult(Array.Empty<WindowsEventLogEntry>(), ex.Message);
        }
    }

    /// <summary>
    /// XPath literals cannot escape quotes, so the value is wrapped in whichever quote it lacks:
    /// O'Brien becomes "O'Brien", and null becomes ''.
    /// </summary>
    private static string? ToQueryLiteral(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains('\''))
        {
            return $"'{value}'";
        }

        if (!value.Contains('"'))
        {
            return $"\"{value}\"";
        }

        return null;
    }

    private static IReadOnlyDictionary<string, string> ExtractNamedData(EventRecord record)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var document = XDocument.Parse(record.ToXml());
            foreach (var node in document.Descendants())
            {
                if (node.Name.LocalName != "Data")
                {
                    continue;
                }

                var name = (string?)node.Attribute("Name");
                if (name != null && KeptData.Contains(name))
                {
                    // When a name repeats, TryAdd keeps the first value.
                    values.TryAdd(name, node.Value.Trim());
                }
            }
        }
        catch (Exception ex) when (ex is XmlException or EventLogException)
        {
        }

        // A record whose XML cannot be read or parsed contributes no fields instead of failing the
        // whole read.
        return values;
    }
}
