namespace MelteNo.Core.Services;

/// <summary>
/// ResultCode 2 or 3 means success and 4 or 5 failure; HResult is shown as eight hex digits.
/// </summary>
public sealed record UpdateHistoryEntry(
    DateTimeOffset Date,
    int ResultCode,
    int Operation,
    int HResult,
    string Title);

/// <summary>
/// Only ReadHistory can report that nothing was read; the other members always return a value.
/// </summary>
public interface IWindowsUpdateSources
{
    /// <summary>Windows Update's history entries; null when the history cannot be read.</summary>
    IReadOnlyList<UpdateHistoryEntry>? ReadHistory();

    /// <summary>Whether Windows flagged a restart still pending.</summary>
    bool RestartPending();

    /// <summary>When patching is paused until, if it is.</summary>
    DateTimeOffset? PausedUntil();

    /// <summary>
    /// True when the update service is disabled.
    /// </summary>
    bool ServiceDisabled();

    /// <summary>The upgrade readiness verdicts per Windows release.</summary>
    IReadOnlyList<UpgradeVerdict> ReadUpgradeVerdicts() => Array.Empty<UpgradeVerdict>();
}

/// <param name="Release">The release name the verdict was earned against.</param>
/// <param name="Build">That build's number.</param>
/// <param name="Verdict">Green, Yellow, or Red.</param>
/// <param name="Reasons">The reasons for the verdict.</param>
public sealed record UpgradeVerdict(
    string Release,
    int? Build,
    string Verdict,
    string Reasons);

/// <summary>
/// Used when no source exists: Get reports the history as unreadable, no restart, no pause, and an
/// enabled service.
/// </summary>
public sealed class UnavailableWindowsUpdateSources : IWindowsUpdateSources
{
    public IReadOnlyList<UpdateHistoryEntry>? ReadHistory() => null;
    public bool RestartPending() => false;
    public DateTimeOffset? PausedUntil() => null;
    public bool ServiceDisabled() => false;
}
