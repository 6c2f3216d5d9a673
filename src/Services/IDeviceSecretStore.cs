namespace MelteNo.Core.Services;

/// <summary>
/// Where the device credential is kept: the system's own secret store (the macOS Keychain, or a
/// DPAPI-protected file in the Windows user profile). One item, read, replaced or removed whole.
/// </summary>
public interface IDeviceSecretStore
{
    /// <summary>Null when nothing is stored.</summary>
    byte[]? Read();

    void Write(byte[] secret);

    /// <summary>Removing a missing item is not an error.</summary>
    void Delete();
}
