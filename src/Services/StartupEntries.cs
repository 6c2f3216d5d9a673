namespace MelteNo.Core.Services;

/// <summary>
/// The rules read off a startup entry: which executable its command runs, whether Windows itself
/// put it there, and whether the user left it switched on.
/// </summary>
public static class StartupEntries
{
    /// <summary>
    /// True when the command's executable lies under the Windows directory and carries a valid
    /// Microsoft signature. Both are required: the folder alone is writable by installers, and a
    /// Microsoft signature alone also covers apps the user installed (Teams, OneDrive).
    /// </summary>
    public static bool IsWindowsOwn(string command, string windowsDirectory, Func<string, (bool? Valid, string? Publisher)> readSignature)
    {
        var path = ExecutablePath(command);
        var root = windowsDirectory.TrimEnd('\\', '/');
        // A bare name ("app.exe") or an empty Windows directory gives no folder to judge, so the
        // entry is kept in view.
        if (path is null || root.Length == 0 || !path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Checked after the folder because verifying a signature reads and hashes the file.
        var (valid, publisher) = readSignature(path);
        return valid == true && ProcessCatalog.IsMicrosoftSigner(publisher);
    }

    /// <summary>
    /// Reads a StartupApproved blob: its first byte is even while the entry is enabled (02, 06) and
    /// odd once disabled (03, 07, followed by the time it was switched off). No blob means the entry
    /// was never toggled, so it runs.
    /// </summary>
    public static bool IsApproved(byte[]? approvedState)
        => approvedState is not { Length: > 0 } || (approvedState[0] & 1) == 0;

    /// <summary>
    /// The executable a startup command runs, with environment variables expanded: the quoted
    /// part when the command starts with a quote, else up to the first ".exe" (Run values often
    /// leave "C:\Program Files\..." unquoted), else the first word. Null for an empty command.
    /// </summary>
    internal static string? ExecutablePath(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            return close < 0 ? text[1..] : text[1..close];
        }

        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe >= 0 && (exe + 4 == text.Length || char.IsWhiteSpace(text[exe + 4])))
        {
            return text[..(exe + 4)];
        }

        var space = text.IndexOfAny([' ', '\t']);
        return space < 0 ? text : text[..space];
    }

    /// <summary>
    /// The executable's name without folder or extension, the form the process list names
    /// processes by ("C:\App\app.exe" gives "app"). The folder is cut at either separator, since a
    /// Windows path must also split on the other platforms the agent builds for.
    /// </summary>
    internal static string? ImageName(string command)
    {
        var path = ExecutablePath(command);
        if (path is null)
        {
            return null;
        }

        var name = path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[..dot] : name;
    }
}
