namespace MelteNo.Core.Services;

/// <summary>Lets a refresh or an action clear the part of the cached snapshot it changed.</summary>
public interface ISnapshotCacheInvalidation
{
    void InvalidateSecurity();
    void InvalidateStartupItems();
    void InvalidateTempLocations();
    void InvalidateProcesses();
}
