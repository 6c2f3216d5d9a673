namespace MelteNo.Core.Services;

/// <summary>The installed programs and, where the platform can tell, their pending updates; null when unreadable.</summary>
public interface IInstalledAppsSources
{
    IReadOnlyList<InstalledApp>? ReadInstalledApps();

    bool CanCheckUpdates { get; }

    IReadOnlyList<AvailableUpdate>? ReadAvailableUpdates();
}
