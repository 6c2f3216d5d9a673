using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>The device credential as a generic-password item in the user's Keychain.</summary>
[SupportedOSPlatform("macos")]
public sealed class MacDeviceSecretStore : IDeviceSecretStore
{
    /// <summary>The app's own folder name, the one its history lives under, names the Keychain service.</summary>
    private static readonly string Service = new DirectoryInfo(MetricHistoryStore.DefaultPath).Parent!.Parent!.Name;
    private const string Account = "device-identity";

    public byte[]? Read() => MacKeychain.Read(Service, Account);

    public void Write(byte[] secret) => MacKeychain.Write(Service, Account, secret);

    public void Delete() => MacKeychain.Delete(Service, Account);
}
