using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// The macOS counterpart of the Shell registrations: each File Provider folder under
/// ~/Library/CloudStorage ("OneDrive-Personal", "Dropbox", "GoogleDrive-name@example.com") is one
/// registration, and iCloud Drive's own folder another. Names take the Windows form
/// {providerId}!{user}, so <see cref="SyncRootReader"/> reads them unchanged. The folder name is
/// the provider id, and macOS has no indirect display strings.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSyncRootRegistry(string home, string user) : ISyncRootRegistry
{
    private const string ICloudDrive = "iCloudDrive";

    private string CloudStorage => Path.Combine(home, "Library", "CloudStorage");

    private string ICloudDrivePath => Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs");

    public IReadOnlyList<string> RegistrationNames()
    {
        var names = Directory.Exists(CloudStorage)
            ? Directory.GetDirectories(CloudStorage).Select(path => $"{Path.GetFileName(path)}!{user}").ToList()
            : [];
        if (Directory.Exists(ICloudDrivePath))
            names.Add($"{ICloudDrive}!{user}");
        return names;
    }

    public SyncRootRegistration? Read(string keyName)
    {
        var providerId = keyName.Split('!')[0];
        var path = providerId == ICloudDrive ? ICloudDrivePath : Path.Combine(CloudStorage, providerId);
        // A folder removed since the listing is no longer registered.
        return Directory.Exists(path)
            ? new SyncRootRegistration(keyName, null, new Dictionary<string, string?> { [user] = path })
            : null;
    }

    public string? ResolveIndirectString(string resource) => null;
}
