/*
 * Reads crash and hang events from the Windows Application event log that are no older than a
 * given time. An XPath query matches Application Error event 1000 and Application Hang event 1002
 * within a relative millisecond window, newest first. Each record with a non-blank first property
 * becomes an event, with ID 1002 marking a hang. Event-log, access and security failures return an
 * empty list together with the exception message.
 */
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;
using MelteNo.Core.Services;

namespace MelteNo.Core.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsAppCrashReader : IAppCrashReader
{
    public AppCrashReadResult Read(DateTimeOffset since)
    {
        // timediff is measured in milliseconds and cannot be negative,
        // so the window is clamped at zero.
        const long lookbackFloorMilliseconds = 0;

        // A cutoff two hours ago gives 7,200,000 ms; a cutoff in the future gives a negative span,
        // which is clamped to zero.
        double sinceMs = Math.Max(lookbackFloorMilliseconds, (DateTimeOffset.UtcNow - since).TotalMilliseconds);
        // The cast truncates any fraction of a millisecond.
        string timeFilter = $"timediff(@SystemTime) <= {(long)sinceMs}";
        string xpath = "*[System["
            + "((Provider[@Name='Application Error'] and EventID=1000)"
            + " or (Provider[@Name='Application Hang'] and EventID=1002)"
            + $") and TimeCreated[{timeFilter}]]]";

        try
        {
            // TolerateQueryErrors lets the read continue past some query errors instead of failing
            // outright.
            var query = new EventLogQuery(
                "Application",
                PathType.LogName,
                xpath)
            {
                ReverseDirection = true,
                TolerateQueryErrors = true
            };

            using var reader = new EventLogReader(query);
            var events = new List<AppCrashEvent>();
            while (true)
            {
                // ReadEvent returns null once the results are exhausted, and each record is
                // disposed at the end of its iteration.
                using var record = reader.ReadEvent();
                if (record == null) break;

                // Crash/hang events store app name, ID, path, timestamp
                // as positional properties rather than named ones.
                string? appName = record.Properties.Count > 0
                    ? record.Properties[0].Value as string
                    : null;
                // Records without a usable app name are skipped, not reported.
                if (string.IsNullOrWhiteSpace(appName)) continue;

                // A missing TimeCreated falls back to the current time.
                events.Add(new AppCrashEvent(
                    appName,
                    record.Id == 1002,
                    record.TimeCreated?.ToUniversalTime()
                        ?? DateTimeOffset.UtcNow));
            }

            return new AppCrashReadResult(events);
        }
        catch (Exception ex) when (
            ex is EventLogException
            or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // Exceptions of any other type are not caught and propagate to the caller.
            return new AppCrashReadResult(Array.Empty<AppCrashEvent>(), ex.Message);
        }
    }
}
