/*
 * Immutable winget package rows, plus a discovery result pairing an availability flag and message
 * with them.
 */
namespace MelteNo.Core.Models;

public sealed record WingetApplicationDto(string Name, string PackageId, string Source, string Version);

public sealed record WingetApplicationDiscoveryDto(
    bool Available,
    string Message,
    IReadOnlyList<WingetApplicationDto> Applications);
