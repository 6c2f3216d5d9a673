/*
 * Immutable positional records carrying storage scan results: a latest-scan summary, a saved scan
 * tree, saved-scan list entries, an open request and category totals.
 */
namespace MelteNo.Core.Models;

/// <summary>
/// Categories, LargestFiles and VolumeSerial default to null, so callers can omit them.
/// </summary>
public sealed record StorageLastScanDto(
    string RootPath,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    long SizeBytes,
    long FileCount,
    IReadOnlyList<StorageScanNodeDto> Top,
    StorageCategoriesDto? Categories = null,
    IReadOnlyList<StorageScanNodeDto>? LargestFiles = null,
    uint? VolumeSerial = default
);

/// <summary>
/// Holds the scanned tree through its single Root node instead of a flat list.
/// </summary>
public sealed record StorageSavedScanTreeDto(
    string RootPath,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    long ItemsScanned,
    long BytesScanned,
    StorageScanNodeDto Root,
    uint? VolumeSerial = default
);

public sealed record StorageSavedScanDto(string RootPath, DateTimeOffset CompletedAt);
public sealed record StorageOpenSavedScanRequest(string RootPath);

public sealed record StorageCategoriesDto(long System, long Programs, long Users, long Other);
