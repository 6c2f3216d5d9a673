/*
 * One update record by title and time; ErrorCode and SucceededLater are nullable.
 */
namespace MelteNo.Core.Services;

public sealed record UpdateEntryDto(
    string Title,
    DateTimeOffset At,
    string? ErrorCode,
    bool? SucceededLater);
