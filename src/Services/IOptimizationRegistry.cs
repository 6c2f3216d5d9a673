namespace MelteNo.Core.Services;

/// <summary>
/// The current user's registry hive, as the startup-item actions need it: a Run value is read,
/// saved elsewhere as an <see cref="OptimizationRegistryValue"/>, deleted, and later restored.
/// Key paths are relative to HKEY_CURRENT_USER.
/// </summary>
public interface IOptimizationRegistry
{
    /// <summary>Value names under the key; empty when the key does not exist.</summary>
    IReadOnlyList<string> GetValueNames(string keyPath);

    /// <summary>Null when the key or the value does not exist.</summary>
    OptimizationRegistryValue? GetValue(string keyPath, string name);

    /// <summary>Creates the key when it is missing.</summary>
    void SetValue(string keyPath, string name, OptimizationRegistryValue value);

    /// <summary>A missing key or value is not an error.</summary>
    void DeleteValue(string keyPath, string name);
}

/// <summary>macOS has no registry: nothing is there to read, and a write is refused.</summary>
public sealed class NoOptimizationRegistry : IOptimizationRegistry
{
    public IReadOnlyList<string> GetValueNames(string keyPath) => Array.Empty<string>();

    public OptimizationRegistryValue? GetValue(string keyPath, string name) => null;

    public void SetValue(string keyPath, string name, OptimizationRegistryValue value) =>
        throw new PlatformNotSupportedException("This platform has no registry.");

    public void DeleteValue(string keyPath, string name) =>
        throw new PlatformNotSupportedException("This platform has no registry.");
}
