using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace MelteNo.Core.Services;

/// <summary>
/// The device credential in a file under the user's local profile, encrypted with DPAPI for the
/// current user, so another account on the machine cannot read it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDeviceSecretStore : IDeviceSecretStore
{
    /// <summary>The app's folder under the local profile: the one its metric history lives in.</summary>
    private static readonly string AppDataFolder = Path.GetDirectoryName(Path.GetDirectoryName(MetricHistoryStore.DefaultPath))!;

    private static readonly string FilePath = Path.Combine(AppDataFolder, "device-identity.bin");

    public byte[]? Read() => File.Exists(FilePath)
        ? ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)
        : null;

    public void Write(byte[] secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
    }

    public void Delete() => File.Delete(FilePath);
}
