namespace MelteNo.Core.Services;

/// <summary>
/// Locates the winget CLI in a shell-session-independent way.
/// </summary>
public static class WingetLocator
{
    /// <summary>
    /// Pure overload: resolves winget.exe under the supplied LocalAppData folder.
    /// Checks {localApplicationDataPath}\Microsoft\WindowsApps\winget.exe using fileExists.
    /// Returns null when the path is blank or the file is absent.
    /// </summary>
    public static string? Find(string localApplicationDataPath, Func<string, bool> fileExists)
    {
        // Blank input short-circuits, so Path.Combine never builds a relative path that fileExists
        // would resolve against the current directory.
        if (string.IsNullOrWhiteSpace(localApplicationDataPath))
        {
            return null;
        }

        var candidate = Path.Combine(
            localApplicationDataPath, "Microsoft", "WindowsApps", "winget.exe");

        // Only the per-user WindowsApps location is probed, so the result does not depend on the
        // PATH of the calling session.
        return fileExists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Production entry point: resolves against the real LocalApplicationData folder and File.Exists.
    /// </summary>
    public static string? Find() =>
        Find(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            File.Exists);
}
