using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>The device credential as a generic-password item in the user's Keychain.</summary>
[SupportedOSPlatform("macos")]
public sealed class MacDeviceSecretStore : IDeviceSecretStore
{
    private const string Service = "365 IT Guard";
    private const string Account = "device-identity";

    public byte[]? Read() => MacKeychain.Read(Service, Account);

    public void Write(byte[] secret) => MacKeychain.Write(Service, Account, secret);

    public void Delete() => MacKeychain.Delete(Service, Account);
}
