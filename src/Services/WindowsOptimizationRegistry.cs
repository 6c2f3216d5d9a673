using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

/// <summary>HKEY_CURRENT_USER through Microsoft.Win32.Registry; the value kind is kept, so an
/// expandable command is restored as REG_EXPAND_SZ and is not expanded on the way.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsOptimizationRegistry : IOptimizationRegistry
{
    public IReadOnlyList<string> GetValueNames(string keyPath)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        return key?.GetValueNames() ?? Array.Empty<string>();
    }

    public OptimizationRegistryValue? GetValue(string keyPath, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        // DoNotExpandEnvironmentNames keeps %VARS% as written, so a restore writes back the same text.
        var data = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return data is null ? null : new OptimizationRegistryValue(data, key!.GetValueKind(name));
    }

    public void SetValue(string keyPath, string name, OptimizationRegistryValue value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
        key.SetValue(name, value.Data, value.Kind);
    }

    public void DeleteValue(string keyPath, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
