/*
 * Declares the interfaces and records through which optimization code reaches the file system, the
 * recycle bin, registry values and processes. Several interface members have default bodies that
 * act as fallbacks: no recycle-bin totals, no hung processes, a session-wide process lookup that
 * falls back to lookup by name, a detached start that reports false, and no image path. A process
 * target must be disposed after use. Registry values are records whose `Copy` duplicates array
 * data.
 */
using Microsoft.Win32;

namespace MelteNo.Core.Services;

public interface IOptimizationFileSystem
{
    bool IsWindows { get; }
    string TempPath { get; }
    string LocalApplicationDataPath { get; }
    string CreateTemporaryFilePath(string prefix, string extension);
    string ReadAllText(string path);
    bool DirectoryExists(string path);
    IEnumerable<string> EnumerateFiles(string path, bool recursive = false);
    IEnumerable<string> EnumerateDirectories(string path);
    long GetFileLength(string path);
    FileAttributes GetAttributes(string path);
    void DeleteFile(string path);
    void DeleteDirectory(string path, bool recursive);
    long? GetRecycleBinItemCount();
    int EmptyRecycleBin();

    /// <summary>
    /// The default checks the real disk with `File.Exists` and does not go through the other
    /// members of this interface.
    /// </summary>
    bool FileExists(string path) => File.Exists(path);
    (long ItemCount, long TotalBytes)? GetRecycleBinInfo() => null;
    /// <summary>
    /// Unless overridden, a recycle bin is assumed to exist exactly when `IsWindows` is true.
    /// </summary>
    bool HasRecycleBin => IsWindows;
}

public sealed record OptimizationRegistryValue(object Data, RegistryValueKind Kind)
{
    /// <summary>
    /// The copy creates new `byte[]` and `string[]` arrays, so changing an element of the copy does
    /// not change the original. Any other data returns this same record.
    /// </summary>
    public OptimizationRegistryValue Copy()
    {
        return Data switch
        {
            byte[] value => new OptimizationRegistryValue(value.ToArray(), Kind),
            string[] value => new OptimizationRegistryValue(value.ToArray(), Kind),
            _ => this,
        };
    }
}

public interface IOptimizationProcessRunner
{
    int CurrentProcessId { get; }
    Task<OptimizationProcessResult> RunAsync(string fileName, string arguments, CancellationToken cancellationToken, TimeSpan timeout);
    Task<OptimizationProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken, TimeSpan timeout);
    IReadOnlyList<OptimizationProcessInfo> GetProcessesByName(string processName);
    OptimizationAppWindowInspection InspectTopLevelAppWindows(string processName);
    IOptimizationProcessTarget OpenProcessById(int processId);
    bool IsProcessRunning(int processId);

    /// <summary>
    /// Processes whose main window has stopped answering, across every user session.
    /// Defaults to none rather than throwing.
    /// </summary>
    IReadOnlyList<OptimizationProcessInfo> GetNotRespondingProcesses() => Array.Empty<OptimizationProcessInfo>();

    /// <summary>
    /// Processes with this name across every user session. Defaults to
    /// <see cref="GetProcessesByName"/>.
    /// </summary>
    IReadOnlyList<OptimizationProcessInfo> GetSessionProcessesByName(string processName)
        => GetProcessesByName(processName);

    /// <summary>
    /// The default starts nothing and reports failure by returning `false`.
    /// </summary>
    bool StartDetached(string fileName) => false;
}

public sealed record OptimizationProcessResult(int ExitCode, string Output, string Error);

public sealed record OptimizationProcessInfo(int ProcessId, string ProcessName);

public sealed record OptimizationAppWindow(int ProcessId, string AppUserModelId);

public sealed record OptimizationAppWindowInspection(bool Available, IReadOnlyList<OptimizationAppWindow> Windows, string? Details = null);

public interface IOptimizationProcessTarget : IDisposable
{
    string ProcessName { get; }

    /// <summary>The full path of the process's main executable, or <c>null</c> when it is not
    /// available. Defaulted so implementations unable to supply it are unchanged.</summary>
    string? ImagePath => null;

    bool HasExited { get; }
    /// <summary>
    /// When `entireProcessTree` is true, the kill also covers child processes.
    /// </summary>
    void Kill(bool entireProcessTree);
}
