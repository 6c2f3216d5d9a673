/*
 * Builds a Windows Update status snapshot by reading the install history once per Get call and
 * sorting each title into a kind with regexes. Only installation entries count: Windows-kind
 * entries feed the last-success dates and the recent success and failure lists, while
 * Definitions-kind entries give a separate latest date. Restart, pause, service and
 * upgrade-verdict values are read on every call, even when history is null. The clock comes from a
 * TimeProvider, so the 30-day window follows whatever time it supplies.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace MelteNo.Core.Services;

public sealed class WindowsUpdateStatusService
{
    public const int RecentDays = 30;

    private const int MaxListed = 5;
    private const int MaxTitleLength = 160;

    /// <summary>
    /// Titles that start with twelve uppercase letters or digits and a hyphen count as store apps,
    /// and KindOf checks this before anything else.
    /// </summary>
    private static readonly Regex StoreTitle =
        new(@"^[0-9A-Z]{12}-", RegexOptions.Compiled);
    private static readonly Regex Monthly = new(
        @"\b(Cumulative Update|Security Update)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// IsMonthly needs a Monthly match and no match here, so "Cumulative Update for .NET Framework"
    /// is not counted as a monthly Windows update.
    /// </summary>
    private static readonly Regex NotWindows = new(
        @"\.NET|Office|Microsoft 365|Visual Studio|SQL Server|Defender|Security platform",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly IWindowsUpdateSources _sources;
    private readonly TimeProvider _time;

    public WindowsUpdateStatusService(
        IWindowsUpdateSources sources, TimeProvider? time = null)
    {
        _sources = sources;
        _time = time ?? TimeProvider.System;
    }

    public WindowsUpdateStatusDto Get()
    {
        var now = _time.GetUtcNow();
        var history = _sources.ReadHistory();
        if (history is null)
        {
            return new WindowsUpdateStatusDto(
                false,
                "Windows Update's history could not be read.",
                null,
                null,
                null,
                [],
                [],
                _sources.RestartPending(),
                PausedUntil(now),
                _sources.ServiceDisabled(),
                now,
                UpgradeVerdicts());
        }

        // Operation 1 is an installation; result codes 2/3 succeeded, 4/5 failed or aborted.
        var installs = history
            .Where(entry => entry.Operation == 1)
            .ToList();
        // Windows is KindOf's fallback, so every title that is neither a store app nor a
        // definitions update lands here.
        var windows = installs
            .Where(entry => KindOf(entry.Title) == UpdateKind.Windows)
            .ToList();
        var since = now.AddDays(-RecentDays);
        // Newest first, so FirstOrDefault gives the latest success; this list is not limited to
        // the window, because the last-success dates look over the whole history.
        var succeeded = windows
            .Where(entry => entry.ResultCode is 2 or 3)
            .OrderByDescending(entry => entry.Date)
            .ToList();
        var failed = windows
            .Where(entry => entry.ResultCode is 4 or 5 && entry.Date >= since)
            .OrderByDescending(entry => entry.Date)
            .ToList();

        // Max over nullable dates yields null when no definitions install succeeded. Because both
        // lists are sorted newest first, DistinctBy keeps each title's newest entry. Casting
        // HResult to uint prints negative codes as eight hex digits, so -1 becomes 0xFFFFFFFF. The
        // last flag is true when the same title later succeeded.
        return new WindowsUpdateStatusDto(
            true,
            null,
            succeeded.FirstOrDefault()?.Date,
            succeeded.FirstOrDefault(entry => IsMonthly(entry.Title))?.Date,
            installs
                .Where(entry => entry.ResultCode is 2 or 3
                    && KindOf(entry.Title) == UpdateKind.Definitions)
                .Select(entry => (DateTimeOffset?)entry.Date)
                .Max(),
            succeeded
                .Where(entry => entry.Date >= since)
                .DistinctBy(entry => entry.Title)
                .Take(MaxListed)
                .Select(entry => new UpdateEntryDto(
                    Title(entry.Title), entry.Date, null, null))
                .ToList(),
            failed
                .DistinctBy(entry => entry.Title)
                .Take(MaxListed)
                .Select(entry => new UpdateEntryDto(
                    Title(entry.Title),
                    entry.Date,
                    $"0x{(uint)entry.HResult:X8}",
                    succeeded.Any(done => done.Title == entry.Title && done.Date > entry.Date)))
                .ToList(),
            RestartPending: _sources.RestartPending(),
            PausedUntil: PausedUntil(now),
            ServiceDisabled: _sources.ServiceDisabled(),
            CheckedAt: now,
            UpgradeVerdicts: UpgradeVerdicts());
    }

    private DateTimeOffset? PausedUntil(DateTimeOffset now)
    {
        var pause = _sources.PausedUntil();
        // A pause that ends at or before now is reported as null.
        return pause is { } until && until > now ? until : null;
    }

    private IReadOnlyList<UpgradeVerdict> UpgradeVerdicts()
    {
        // Other verdict strings are dropped, and a missing build sorts as 0, so it falls behind
        // numbered builds before only three are kept.
        return _sources.ReadUpgradeVerdicts()
            .Where(verdict => verdict.Verdict is "Green" or "Yellow" or "Red")
            .OrderByDescending(verdict => verdict.Build ?? 0)
            .Take(3)
            .ToList();
    }

    internal static bool IsMonthly(string title) =>
        Monthly.IsMatch(title) && !NotWindows.IsMatch(title);

    internal enum UpdateKind { Windows, Definitions, StoreApp }

    internal static UpdateKind KindOf(string title)
    {
        if (StoreTitle.IsMatch(title))
        {
            return UpdateKind.StoreApp;
        }

        return title.Contains("Security Intelligence Update", StringComparison.OrdinalIgnoreCase)
            || title.Contains("KB2267602", StringComparison.OrdinalIgnoreCase)
            ? UpdateKind.Definitions
            : UpdateKind.Windows;
    }

    /// <summary>
    /// Titles longer than 160 characters are cut to their first 160.
    /// </summary>
    private static string Title(string title) => title.Length > MaxTitleLength
        ? title[..MaxTitleLength] : title;
}
