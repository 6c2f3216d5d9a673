using System.Text.RegularExpressions;

namespace MelteNo.Core.Services;

/// <summary>
/// Reads per-user application crash reports from <c>~/Library/Logs/DiagnosticReports</c>. It covers
/// crashes and hangs, counting each report written since the given time.
/// </summary>
/// <remarks>
/// Reports are recognised by file name only: <c>.ips</c>, <c>.crash</c> and <c>.hang</c> files are
/// counted, <c>.hang</c> ones as hangs, and kernel <c>ExcUserFault_*</c> reports are excluded.
/// </remarks>
public sealed partial class MacAppCrashReader : IAppCrashReader
{
    private readonly string _folder;

    public MacAppCrashReader(string? folder = null)
    {
        // With no folder given, the current user's DiagnosticReports folder is used.
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DiagnosticReports");
    }

    public AppCrashReadResult Read(DateTimeOffset since)
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                return new AppCrashReadResult([], null);
            }

            var events = new List<AppCrashEvent>();
            // Only the top level is scanned, and subfolders are ignored.
            foreach (var path in Directory.EnumerateFiles(_folder))
            {
                var name = Path.GetFileName(path);
                // The file's last write time, taken as UTC, serves as the event time.
                var ts = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                // A report written exactly at the since time is still counted.
                if (ts < since)
                {
                    continue;
                }

                if (ParseApp(name) is var (application, hang))
                {
                    events.Add(new AppCrashEvent(application, hang, ts));
                }
            }

            return new AppCrashReadResult(events, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A read error discards any events gathered so far and returns the message instead of
            // throwing.
            return new AppCrashReadResult([], exception.Message);
        }
    }

    /// <summary>File names are <c>&lt;App&gt;-&lt;yyyy-MM-dd&gt;-&lt;HHmmss&gt;[_suffix].(ips|crash|hang)</c>; kernel reports are <c>ExcUserFault_*</c> and excluded.</summary>
    public static (string Application, bool Hang)? ParseApp(string fileName)
    {
        var match = ReportPattern().Match(fileName);
        if (!match.Success || match.Groups["app"].Value.StartsWith("ExcUserFault_", StringComparison.Ordinal))
        {
            return null;
        }

        return (match.Groups["app"].Value, match.Groups["ext"].Value == "hang");
    }

    /// <summary>
    /// The lazy app group stops at the first dash or underscore that is followed by the date and
    /// time stamp. An optional underscore suffix may come before the extension.
    /// </summary>
    [GeneratedRegex(@"^(?<app>.+?)[-_]\d{4}-\d{2}-\d{2}-\d{6}(?:_[^.]*)?\.(?<ext>ips|crash|hang)$")]
    private static partial Regex ReportPattern();
}
