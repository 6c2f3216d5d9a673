// STAND-IN, not part of the agent: the device secret store for the stand-in platform, in place of the
// macOS Keychain and Windows DPAPI. The credential is a plain file under the user's local data
// folder that only its owner may read or write; this machine has no system secret store to ask.
namespace MelteNo.Core.Services;

internal sealed class StandInSecretStore : IDeviceSecretStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "MelteNo.Core stand-in", "device-identity.json");

    public byte[]? Read() => File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;

    public void Write(byte[] secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        using var file = new FileStream(FilePath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        file.Write(secret);
    }

    public void Delete() => File.Delete(FilePath);
}
