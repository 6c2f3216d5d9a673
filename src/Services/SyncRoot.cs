namespace MelteNo.Core.Services;

/// <summary>One Shell sync-root registration, as Windows stores it for cloud storage such as OneDrive or Dropbox.</summary>
public sealed record SyncRoot(string ProviderId, string DisplayName, IReadOnlyList<string> Paths);

/// <summary>
/// One provider's registration: its DisplayNameResource and the user sync roots, keyed by the per-user SID. The raw
/// form of a <see cref="SyncRoot"/>, before its paths have been checked.
/// </summary>
public sealed record SyncRootRegistration(string KeyName, string? DisplayNameResource, IReadOnlyDictionary<string, string?> UserSyncRoots);
