/*
 * Records for application crash or hang events, plus an optional read error.
 */
namespace MelteNo.Core.Services;

public sealed record AppCrashEvent(string AppName, bool IsHang, DateTimeOffset At);

public sealed record AppCrashReadResult(
    IReadOnlyList<AppCrashEvent> Events,
    string? Error = null);
