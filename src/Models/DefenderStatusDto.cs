/*
 * Declares an immutable record holding one collected status snapshot, with its source,
 * availability, message and collection time.
 */
namespace MelteNo.Core.Models;

/// <summary>
/// Nullable flags and strings allow absent values, and FullScanRunningSince defaults to null, so
/// positional construction may omit it.
/// </summary>
public sealed record DefenderStatusDto(
    string Source,
    bool Available,
    bool? RealTimeProtectionEnabled,
    bool? AntivirusEnabled,
    bool? AntispywareEnabled,
    bool? ServiceEnabled,
    bool? TamperProtectionEnabled,
    string? ProductVersion,
    string? SignatureLastUpdated,
    string? QuickScanEndTime,
    string? FullScanEndTime,
    string Message,
    DateTimeOffset CollectedAt,
    string? FullScanRunningSince = null);
