namespace MelteNo.Core.Services;

/// <summary>One process. <c>IoBytes</c> is the count of bytes the OS says this
/// process asked to read and write together so far.</summary>
public readonly record struct SystemProcessEntry(
    int Pid,
    string Name,
    long WorkingSetBytes,
    TimeSpan CpuTime,
    DateTimeOffset? StartTime,
    int SessionId,
    long IoBytes = 0);

/// <summary>Picks the whole-machine process list for the running OS.</summary>
public static class SystemProcessLists
{
    /// <summary>
    /// Any platform other than Windows or macOS throws here rather than yielding an empty list.
    /// </summary>
    public static ISystemProcessList ForThisPlatform() => OperatingSystem.IsWindows()
        ? new WindowsSystemProcessList()
        : OperatingSystem.IsMacOS()
            ? new MacSystemProcessList()
            : throw new PlatformNotSupportedException("The agent runs on Windows and macOS.");
}
