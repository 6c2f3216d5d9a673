/*
 * Snapshot of update status as of CheckedAt, combining last-update timestamps, recent install and
 * failure lists, and pause and restart flags.
 */
namespace MelteNo.Core.Services;

/// <summary>
/// UpgradeVerdicts defaults to null, so construction may omit it.
/// </summary>
public sealed record WindowsUpdateStatusDto(
    bool Available,
    string Message,
    DateTimeOffset? LastInstalledAt,
    DateTimeOffset? LastMonthlyUpdateAt,
    DateTimeOffset? LastDefinitionUpdateAt,
    IReadOnlyList<UpdateEntryDto> RecentInstalls,
    IReadOnlyList<UpdateEntryDto> RecentFailures,
    bool RestartPending,
    DateTimeOffset? PausedUntil,
    bool ServiceDisabled,
    DateTimeOffset CheckedAt,
    IReadOnlyList<UpgradeVerdict>? UpgradeVerdicts = null);
