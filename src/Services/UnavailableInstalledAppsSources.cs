namespace MelteNo.Core.Services;

using System.Collections.Generic;

/// <summary>Every platform except Windows. The registry read returns null and there is no
/// winget, so the updates check says "not available on this platform" rather than failing —
/// and the inventory degrades instead of reporting zero applications.</summary>
public sealed class UnavailableInstalledAppsSources : IInstalledAppsSources
{
    /// <summary>Null, which the service records as a failed read rather than an empty inventory.</summary>
    public IReadOnlyList<InstalledApp>? ReadInstalledApps() => null;

    /// <summary>False, naming updates as unavailable rather than failed.</summary>
    public bool CanCheckUpdates => false;

    /// <summary>Null, the same way a failed read is.</summary>
    public IReadOnlyList<AvailableUpdate>? ReadAvailableUpdates() => null;
}
