namespace MelteNo.Core.Services;

/// <summary>Lets a refresh clear the security part of the cached snapshot.</summary>
public interface ISnapshotCacheInvalidation
{
    void InvalidateSecurity();
}
