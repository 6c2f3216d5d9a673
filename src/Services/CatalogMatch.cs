namespace MelteNo.Core.Services;

/// <summary>
/// Result of a catalog signature match against the current process list.
/// </summary>
public sealed record CatalogMatch(CatalogProcess Entry, bool? Verified);
