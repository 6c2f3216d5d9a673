namespace MelteNo.Core.Services;

/// <summary>Applications from the uninstall registry and the updates winget offers for them.</summary>
/// <remarks>
/// Two sources with different costs and speeds. The installed applications are read on every snapshot.
/// The update check takes longer, so it runs in the background and the last result is served until a
/// fresh one lands.
///
/// A check that fails is retried quickly — a brief error must not pin "could not check" on a client
/// for the refresh interval. A check that succeeds, even one that found nothing, is remembered, so a
/// machine with no updates does not spend its time asking.
/// </remarks>
public sealed class InstalledAppsService
{
    public InstalledAppsService(IInstalledAppsSources sources, TimeProvider? time = null)
    {
        _sources = sources;
        _time = time ?? TimeProvider.System;
    }

    public InstalledAppsDto Get()
    {
        var now = _time.GetUtcNow();
        var apps = _sources.ReadInstalledApps();

        bool updatePending;
        IReadOnlyList<AvailableUpdate>? updates;
        DateTimeOffset? updatesCheckedAt;
        lock (_gate)
        {
            // At most one check runs at a time. A check is started only when none is running and
            // the retry or refresh time has passed.
            if (_refresh is null && now >= _nextCheckAt && _sources.CanCheckUpdates)
                _refresh = Task.Run(RefreshUpdates);

            // Cached updates are served even while a new check runs. The caller is shown "pending"
            // only when no result exists yet.
            updatePending = _refresh is not null;
            updates = _updates;
            updatesCheckedAt = _updatesCheckedAt;
        }

        return new InstalledAppsDto(
            apps is not null,
            apps?.Count ?? 0,
            (apps ?? Array.Empty<InstalledApp>())
                .Where(app => app.SizeMb is > 0)
                .OrderByDescending(app => app.SizeMb)
                .Take(MaxApps)
                .ToList(),
            updates?.Take(MaxUpdates).ToList(),
            updatesCheckedAt,
            updatePending && updates is null,
            now);
    }

    /// <summary>Completes when the current update check, if any, has finished — for the tests.</summary>
    internal Task WhenChecked()
    {
        lock (_gate) return _refresh ?? Task.CompletedTask;
    }

    private void RefreshUpdates()
    {
        IReadOnlyList<AvailableUpdate>? updates = null;
        // Any failure counts as "no result", and the earlier successful list is kept.
        try { updates = _sources.ReadAvailableUpdates(); }
        catch (Exception) { }

        lock (_gate)
        {
            var now = _time.GetUtcNow();
            if (updates is not null)
            {
                _updates = updates;
                _updatesCheckedAt = now;
            }
            // A success waits 6 hours before the next check, and a failure waits 15 minutes.
            // Clearing _refresh inside the lock lets the next Get start another check.
            _nextCheckAt = now + (updates is null ? RetryAfterFailure : UpdatesFor);
            _refresh = null;
        }
    }

    private const int MaxApps = 25;
    private const int MaxUpdates = 30;
    // An update does not arrive hourly; re-asking sooner is effort spent for nothing.
    private static readonly TimeSpan UpdatesFor = TimeSpan.FromHours(6);
    // A failed check is retried often enough that an error does not pin the panel for hours.
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(15);

    /// <summary>
    /// <c>winget upgrade</c> as a table, by position. Columns start where the header line's words start,
    /// measured in display width. Strips what winget draws before a carriage return first.
    /// </summary>
    internal static IReadOnlyList<AvailableUpdate>? ParseUpgradeTable(string output)
    {
        var lines = output.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(line => line[(line.LastIndexOf('\r') + 1)..])
            .ToList();

        // The divider is a line of at least 10 dashes under the header. If there is none, either
        // no upgrades were reported, which gives an empty list, or the output is unrecognised,
        // which gives null.
        int divider = lines.FindIndex(line => line.Trim().Length >= 10 && line.Trim().All(ch => ch == '-'));
        if (divider < 1)
            return lines.Any(line => line.Contains("No installed package", StringComparison.OrdinalIgnoreCase)
                                     || line.Contains("No available upgrade", StringComparison.OrdinalIgnoreCase))
                ? []
                : null;

        string header = lines[divider - 1];
        var starts = new List<int>();
        int offset = 0;
        for (int i = 0; i < header.Length; i++)
        {
            // A column starts wherever a word starts after a space, so a header word containing a
            // space would split into two columns.
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' ')) starts.Add(offset);
            offset += DisplayWidth(header[i]);
        }
        // Name, Id, Version and Available are needed; any further column is ignored.
        if (starts.Count < 4) return null;

        string Column(string line, int index)
        {
            int from = IndexAt(line, starts[index]);
            if (from >= line.Length) return string.Empty;
            int until = index + 1 < starts.Count ? IndexAt(line, starts[index + 1]) : line.Length;
            return line[from..until].Trim();
        }

        var updates = new List<AvailableUpdate>();
        foreach (var line in lines.Skip(divider + 1))
        {
            // The table ends at the first blank line, so winget's trailing notes are not parsed as
            // rows.
            if (string.IsNullOrWhiteSpace(line)) break;
            var id = Column(line, 1);
            var available = Column(line, 3);
            // Rows whose Id contains a space, or that have no available version, are not package
            // rows.
            if (id.Length == 0 || id.Contains(' ', StringComparison.Ordinal) || available.Length == 0) continue;
            updates.Add(new AvailableUpdate(Column(line, 0), id, Column(line, 2), available));
        }
        return updates;
    }

    private static int DisplayWidth(char ch)
        => ch is >= (char)0x1100 and <= (char)0x115F or >= (char)0x2E80 and <= (char)0xA4CF or >= (char)0xAC00 and <= (char)0xD7A3 or >= (char)0xF900 and <= (char)0xFAFF or >= (char)0xFE30 and <= (char)0xFE4F or >= (char)0xFF00 and <= (char)0xFF60 or >= (char)0xFFE0 and <= (char)0xFFE6
            ? 2 : 1;

    /// <summary>
    /// Turns a display cell into a character index. A cell that falls inside a wide character moves
    /// to the next character.
    /// </summary>
    private static int IndexAt(string line, int column)
    {
        int current = 0;
        for (int i = 0; i < line.Length; i++)
        {
            if (current >= column) return i;
            current += DisplayWidth(line[i]);
        }
        return line.Length;
    }

    private readonly IInstalledAppsSources _sources;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private IReadOnlyList<AvailableUpdate>? _updates;
    private DateTimeOffset? _updatesCheckedAt;
    private DateTimeOffset _nextCheckAt = DateTimeOffset.MinValue;
    private Task? _refresh;
}

/// <param name="SizeMb">null when the publisher did not declare one.</param>
public sealed record InstalledApp(string Name, string? Publisher, int? SizeMb, string? InstalledOn);
