/*
 * Immutable record contracts for storage scanning: a request with optional root, depth and top-N
 * limits, a recursive node tree of sizes and file counts, a status snapshot that can carry that
 * tree, drive capacities, and a security-product launch target.
 */
namespace MelteNo.Core.Models;

public sealed record SecurityProductLaunchTargetDto(
    string Status,
    string? Path)
{
    /// <summary>
    /// Builds a target with a null path, so a refused launch carries only its status string.
    /// </summary>
    public static SecurityProductLaunchTargetDto Refused(string status) => new(status, null);
}

public sealed record StorageScanRequest(
    string? RootPath,
    int? MaxDepth,
    int? TopN);

public sealed record StorageScanNodeDto(
    string Name,
    string Path,
    long SizeBytes,
    long FileCount,
    bool IsDirectory,
    IReadOnlyList<StorageScanNodeDto> Children,
    string? CloudProvider = null);
public sealed record StorageScanStatusDto(
    string ScanId,
    string State,
    string RootPath,
    long ItemsScanned,
    long BytesScanned,
    string? CurrentPath,
    string? Error,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    StorageScanNodeDto? Root);
public sealed record StorageDriveDto(
    string Name,
    string Label,
    long TotalBytes,
    long AvailableBytes,
    string? CloudProvider = null);
