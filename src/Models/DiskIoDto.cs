namespace MelteNo.Core.Models;

/// <summary>
/// Per-drive disk I/O sample in megabytes per second.
/// </summary>
public sealed record DiskIoDto(string Drive, double ReadMbps, double WriteMbps);
