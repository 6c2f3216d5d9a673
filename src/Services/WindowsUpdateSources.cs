using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Threading;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

/// <summary>
/// Windows Update sources: the Windows Update Agent COM API for the update history, and registry
/// reads for the restart / pause / service signals.
///
/// The COM API is STA-only, so the read runs on a short-lived STA thread we join with a hard
/// deadline, and the whole thing resolves to nothing on any failure: no history is a real,
/// expected answer (nothing installed, or the agent is stopped) — quiet, never an error. The
/// caller moves on regardless.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateSources : IWindowsUpdateSources
{
    private const int HistoryEntries = 200;

    /// <summary>One STA read at a time: one live reader means a timed-out scan whose reader keeps
    /// running in the background can't pile COM activations up on this host.</summary>
    private readonly object _gate = new();
    private static readonly TimeSpan HistoryTimeout = TimeSpan.FromSeconds(4);
    private Thread? _reading;

    public IReadOnlyList<UpdateHistoryEntry>? ReadHistory()
    {
        Thread thread;
        IReadOnlyList<UpdateHistoryEntry>? result = null;
        lock (_gate)
        {
            // A previous scan's read may still be running (the join timed out earlier): don't start
            // another, and don't hand this scan's wait a result it didn't ask for — quiet "unknown".
            if (_reading is { IsAlive: true })
                return null;
            // The closure writes result from the reader thread; it is only read after Join returns
            // true, so a read that finishes after the deadline is never seen.
            thread = new Thread(() =>
            {
                try { result = QueryHistory(); }
                catch (Exception) { result = null; }
            })
            { IsBackground = true };
            // Apartment state must be set before Start; the agent's COM objects are used only from
            // this thread.
            thread.SetApartmentState(ApartmentState.STA);
            _reading = thread;
            thread.Start();
        }
        // On timeout the reader thread keeps running and stays in _reading, so later calls return
        // null until it finishes; its late result is dropped.
        return thread.Join(HistoryTimeout) ? result : null;
    }

    /// <summary>The agent's own history, up to <see cref="HistoryEntries"/> entries: every operation
    /// the agent recorded, with its result.</summary>
    private static IReadOnlyList<UpdateHistoryEntry>? QueryHistory()
    {
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (sessionType == null) return null;    // registration gone — quiet
        object? session = null, searcher = null, history = null;
        try
        {
            session = Activator.CreateInstance(sessionType)!;
            searcher = ((dynamic)session).CreateUpdateSearcher();
            int total = ((dynamic)searcher).GetTotalHistoryCount();
            if (total <= 0) return Array.Empty<UpdateHistoryEntry>();
            // Asks for at most HistoryEntries records starting at index 0: with 350 recorded, only
            // the first 200 are queried.
            history = ((dynamic)searcher).QueryHistory(0, Math.Min(total, HistoryEntries));
            var entries = new List<UpdateHistoryEntry>();
            // Count is read back rather than trusting the requested size, since the loop indexes
            // the returned collection.
            int count = ((dynamic)history).Count;
            for (var i = 0; i < count; i++)
            {
                object item = ((dynamic)history).Item(i);
                try
                {
                    dynamic entry = item;
                    DateTime when = entry.Date;
                    string? title = entry.Title;
                    // Each item is released in its own finally, so a bad field on one entry still
                    // frees that entry before the exception leaves the loop.
                    entries.Add(new UpdateHistoryEntry(
                        new DateTimeOffset(DateTime.SpecifyKind(when, DateTimeKind.Utc)),
                        (int)entry.ResultCode,
                        (int)entry.Operation,
                        (int)entry.HResult,
                        title ?? string.Empty));
                }
                finally { Release(item); }
            }
            return entries;
        }
        finally
        {
            // Released in reverse order of creation; Release skips nulls, so an early failure
            // still frees whatever was made.
            Release(history);
            Release(searcher);
            Release(session);
        }
    }

    private static void Release(object? com)
    {
        // Non-COM values such as null or a managed object are left alone; ReleaseComObject would
        // throw on them.
        if (com != null && Marshal.IsComObject(com))
            Marshal.ReleaseComObject(com);
    }

    // Restart / pause / service signals read straight off the registry: no service calls, no COM —
    // and a key that isn't there is the quiet answer (no reboot pending, agent on its own schedule).

    public bool RestartPending() =>
        KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
        || KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");

    public DateTimeOffset? PausedUntil()
    {
        // The pause deadline the Settings UI recorded.
        var raw = Read(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime") as string;
        // AssumeUniversal applies only when the text has no offset, so "2000-01-02T03:04:05Z" and
        // a bare timestamp both land as UTC; an absent or unparsable value gives null.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : null;
    }

    public bool ServiceDisabled()
    {
        var start = Read(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start");
        // Start is a DWORD and arrives boxed as int; any other type or value reads as not
        // disabled.
        return start is int value && value == 4;  // 4 = disabled
    }

    /// <summary>Windows's own upgrade verdicts, one per target subkey, read off the AppCompatFlags
    /// upgrade experience indicators — never re-derived: the UpgEx rating, the red reasons if any,
    /// and the destination build; a build that can't be read comes back unknown, not guessed.
    /// Read-only.</summary>
    public IReadOnlyList<UpgradeVerdict> ReadUpgradeVerdicts()
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\TargetVersionUpgradeExperienceIndicators");
            if (root is null) return Array.Empty<UpgradeVerdict>();
            var list = new List<UpgradeVerdict>();
            foreach (var target in root.GetSubKeyNames()) // build targets (found, not assumed)
            {
                using var key = root.OpenSubKey(target);
                var verdict = key?.GetValue("UpgEx") as string;
                // An empty or whitespace rating is skipped the same as a missing one.
                if (verdict is null || string.IsNullOrWhiteSpace(verdict)) continue; // not rated — quiet
                // RedReason arrives either as a REG_MULTI_SZ token list or as a single string — join
                // the tokens so the recorded reason text is the same either way.
                var red = key?.GetValue("RedReason") switch
                {
                    string[] tokens => string.Join(' ', tokens.Where(part => !string.IsNullOrWhiteSpace(part) && part.Trim() != "None")),
                    string single => single,
                    _ => null,
                };
                // The build may be stored as a DWORD or as text; text that isn't a whole number
                // yields null rather than a guess.
                int? build = key?.GetValue("DestBuildNum") switch
                {
                    int value => value,
                    string text when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    _ => null,
                };
                // Target names are cut to 24 characters and reasons to 80 after trimming, keeping
                // stored values bounded.
                list.Add(new UpgradeVerdict(target.Length > 24 ? target[..24] : target, build,
                    verdict.Trim(),
                    string.IsNullOrWhiteSpace(red) || red.Trim() == "None" ? null
                        : red.Trim()[..Math.Min(red.Trim().Length, 80)]));
            }
            return list;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<UpgradeVerdict>();
        }
    }

    // Registry reads stay quiet on failure: a key that can't be opened for lack of rights or an
    // I/O error reads the same as a key that isn't there (false / null).
    private static bool KeyExists(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key != null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static object? Read(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(name);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
