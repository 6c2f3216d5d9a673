namespace MelteNo.Core.Services;

/// <summary>
/// Blue-screen fields default so callers without stop history still build it;
/// BlueScreenHistoryAvailable stays false unless set.
/// </summary>
public sealed record MotherboardHealthAssessment(
    string Status,
    IReadOnlyList<string> Flags,
    int UnexpectedShutdownCount,
    int CustomInstabilityCount,
    int CustomFirmwareFailureCount,
    bool EventLogAvailable,
    string EventLogMessage,
    int PowerButtonShutdownCount = 0,
    IReadOnlyList<BlueScreenRecord>? BlueScreens = null,
    int BlueScreenCount = 0,
    bool BlueScreenHistoryAvailable = false,
    int BlueScreenLookbackDays = 30);

/// <summary>
/// One historical Windows stop (blue screen). <paramref name="Code"/> is the Windows stop code;
/// <paramref name="Name"/> is its short well-known name or <see langword="null"/> when the
/// code has no well-known name; <paramref name="At"/> is when the stop was recorded, or
/// <see langword="null"/> when that is unknown.
/// </summary>
public sealed record BlueScreenRecord(uint Code, string? Name, DateTimeOffset? At)
{
    /// <summary>
    /// The stop code as eight hex digits, followed by its well-known name when it has one.
    /// </summary>
    public string Label => Name is null ? $"0x{Code:X8}" : $"0x{Code:X8} {Name}";
}
