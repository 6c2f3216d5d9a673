using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

/// <summary>
/// Windows' device protections: Secure Boot and memory integrity from the registry, Controlled
/// Folder Access from Defender's preferences, the TPM from the device list, and BitLocker per
/// fixed drive from the shell, which answers without elevation. Every read degrades to null.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceSecuritySources(Func<string, string?> driveProvider) : IDeviceSecuritySources
{
    public bool Available => true;

    public int? ReadSecureBoot()
        => ReadDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");

    public int? ReadMemoryIntegrity()
        => ReadDword(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");

    public int? ReadControlledFolderAccess()
    {
        var value = FirstValue(@"\\.\root\Microsoft\Windows\Defender",
            "SELECT EnableControlledFolderAccess FROM MSFT_MpPreference", "EnableControlledFolderAccess");
        return value is null ? null : Convert.ToInt32(value);
    }

    public string? ReadTpmName()
        => FirstValue(@"\\.\root\CIMV2",
            "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'SecurityDevices'", "Name")?.ToString();

    /// <summary>
    /// Fixed drives only, and none a cloud client serves: asking the shell about such a drive
    /// reaches the client, not BitLocker.
    /// </summary>
    public IReadOnlyList<(string MountPoint, int? Status)> ReadBitLocker()
    {
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && driveProvider(d.Name) is null)
            .Select(d => d.Name)
            .ToList();
        var type = Type.GetTypeFromProgID("Shell.Application");
        if (drives.Count == 0 || type is null)
        {
            return drives.Select(d => (d, (int?)null)).ToList();
        }

        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(type);
            return drives.Select(d => (d, shell is null ? null : BitLockerProtection(shell, d))).ToList();
        }
        catch
        {
            return drives.Select(d => (d, (int?)null)).ToList();
        }
        finally
        {
            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>The drive's System.Volume.BitLockerProtection, late-bound like the firewall read so
    /// no interop assembly is needed; null when the shell cannot tell.</summary>
    private static int? BitLockerProtection(object shell, string drive)
    {
        object? folder = null;
        object? self = null;
        try
        {
            folder = Invoke(shell, "NameSpace", BindingFlags.InvokeMethod, drive);
            self = folder is null ? null : Invoke(folder, "Self", BindingFlags.GetProperty);
            var value = self is null ? null
                : Invoke(self, "ExtendedProperty", BindingFlags.InvokeMethod, "System.Volume.BitLockerProtection");
            return value is null ? null : Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
        finally
        {
            foreach (var com in new[] { self, folder })
            {
                if (com is not null && Marshal.IsComObject(com))
                {
                    Marshal.FinalReleaseComObject(com);
                }
            }
        }
    }

    private static object? Invoke(object target, string member, BindingFlags flags, params object[] args)
        => target.GetType().InvokeMember(member, flags, binder: null, target, args);

    private static int? ReadDword(string keyPath, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static object? FirstValue(string scopePath, string query, string property)
    {
        try
        {
            var scope = new ManagementScope(scopePath);
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    return item[property];
                }
            }
        }
        catch
        {
            // Defender's provider is absent when another antivirus replaced it; the TPM query
            // needs no rights, but a broken WMI repository still fails it.
        }

        return null;
    }
}
