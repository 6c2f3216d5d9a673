/*
 * Runs the console's repair actions and lists the choices they act on. ExecuteAsync looks the id
 * up in the Available catalog, checks each declared parameter, then dispatches inside Guard, which
 * turns any escaping exception into a result code. The cleanup actions share DeleteContents and
 * Cleaned, and the startup actions move Run values between two keys through MoveValue. Power and
 * winget actions shell out through the process runner. Actions that change what the agent reports
 * invalidate the snapshot or maintenance-signal caches afterwards, and several actions check
 * fileSystem.IsWindows first and answer Unsupported or an empty list elsewhere.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The repair actions of the console: the catalog, the lists its actions choose from, and their
/// execution. Every outcome is an <see cref="ActionResultDto"/> with a code from
/// <see cref="ActionResultCodes"/>, never an exception, so the endpoint can answer each one.
/// </summary>
public sealed partial class OptimizationService(
    IOptimizationFileSystem fileSystem,
    IOptimizationProcessRunner processes,
    IOptimizationRegistry registry,
    IMaintenanceSignalsInvalidation signals,
    DefenderFullScan defenderScan,
    ISnapshotCacheInvalidation? snapshot = null)
{
    /// <summary>
    /// Each action id is both the catalog key ExecuteAsync looks up and the value its switch
    /// dispatches on.
    /// </summary>
    public const string ClearTempFilesId = "clear-temp-files";
    public const string EmptyRecycleBinId = "empty-recycle-bin";
    public const string ClearBrowserCacheId = "clear-browser-cache";
    /// <summary>
    /// Not in Available, so ExecuteAsync rejects it; it only labels the results of
    /// StopBrowserForCacheAsync, which callers reach directly.
    /// </summary>
    public const string StopBrowserId = "stop-browser";
    /// <summary>
    /// Disable and enable work on the same value name, moving it between RunKey and DisabledRunKey.
    /// </summary>
    public const string DisableStartupItemId = "disable-startup-item";
    public const string EnableStartupItemId = "enable-startup-item";
    /// <summary>
    /// Takes a schemeGuid that must name a plan powercfg /list still shows.
    /// </summary>
    public const string SetPowerPlanId = "set-power-plan";
    public const string WingetUpgradeId = "winget-upgrade";
    /// <summary>
    /// The only id without its own switch arm: it is the default case in ExecuteAsync, so an id
    /// added to Available without an arm would also run EndNotRespondingProcess.
    /// </summary>
    public const string EndNotRespondingProcessId = "end-not-responding-process";
    // The id the issue rules name as the recommended page of a threat or an unreadable Defender.
    public const string ScanId = "scan";

    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so only the current user's sign-in items are listed, disabled
    /// or restored.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    // A disabled item's Run value is kept here, kind and all, until it is re-enabled.
    private const string DisabledRunKey = @"Software\MelteNo\Core\DisabledStartupItems";

    /// <summary>
    /// Passed to RunAsync as its timeout: 30 seconds for each powercfg call, 90 seconds for the
    /// winget listing and 15 minutes for an upgrade, which downloads and installs.
    /// </summary>
    private static readonly TimeSpan PowerCfgTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WingetListTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan WingetUpgradeTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// How long StopBrowserForCacheAsync polls for the ended processes to disappear before
    /// answering StillRunning.
    /// </summary>
    private static readonly TimeSpan BrowserExitWait = TimeSpan.FromSeconds(10);

    // winget's own exit codes (HRESULTs) for the outcomes that are not failures.
    private const uint WingetNoApplicationsFound = 0x8A150014;
    /// <summary>
    /// Compared against the exit code read as unsigned bits in WingetUpgradeAsync, where each maps
    /// to a non-failure code.
    /// </summary>
    private const uint WingetUpdateNotApplicable = 0x8A15002B;
    private const uint WingetRebootRequiredToFinish = 0x8A150109;

    /// <summary>Processes whose end takes Windows down or logs the user off.</summary>
    private static readonly HashSet<string> CriticalProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
    };

    /// <summary>
    /// A browser's caches under LocalAppData: Chromium keeps one set per profile folder
    /// ("Default", "Profile 1", ...) beside shared state that must stay; Firefox's local folder
    /// holds only each profile's cache2.
    /// </summary>
    private sealed record Browser(string Id, string Label, string ProcessName, string[] Folder, bool Chromium, string[] CacheFolders);

    /// <summary>
    /// Chrome and Edge share the Chromium layout and cache folder names; Firefox's Chromium flag is
    /// false, so every folder under its Profiles root counts as a profile.
    /// </summary>
    private static readonly Browser[] Browsers =
    [
        new("chrome", "Google Chrome", "chrome", ["Google", "Chrome", "User Data"], true, ["Cache", "Code Cache", "GPUCache"]),
        new("edge", "Microsoft Edge", "msedge", ["Microsoft", "Edge", "User Data"], true, ["Cache", "Code Cache", "GPUCache"]),
        new("firefox", "Mozilla Firefox", "firefox", ["Mozilla", "Firefox", "Profiles"], false, ["cache2"]),
    ];

    /// <summary>
    /// The catalog ExecuteAsync validates against: each parameter carries a name, a type (string,
    /// int or guid) and whether it is required, and IsValid checks only int and guid.
    /// </summary>
    public static IReadOnlyList<ActionCatalogItemDto> Available { get; } =
    [
        new(ClearTempFilesId, "Clear temporary files", "Deletes the files in your temp folder; files in use are left in place.", "storage", false, []),
        new(EmptyRecycleBinId, "Empty the Recycle Bin", "Permanently deletes what the Recycle Bin of every drive holds.", "storage", false, []),
        new(ClearBrowserCacheId, "Clear browser cache", "Deletes the cache of a closed browser; the browser must not be running.", "storage", false,
            [new("browser", "string", false, "chrome, edge or firefox; every browser when omitted.")]),
        new(DisableStartupItemId, "Disable a startup item", "Stops a program from starting when you sign in; it can be re-enabled.", "startup", false,
            [new("name", "string", true, "The startup item's name.")]),
        new(EnableStartupItemId, "Re-enable a startup item", "Restores a startup item this agent disabled.", "startup", false,
            [new("name", "string", true, "The disabled startup item's name.")]),
        new(SetPowerPlanId, "Switch power plan", "Makes another power plan the active one.", "power", false,
            [new("schemeGuid", "guid", true, "The power plan's GUID.")]),
        new(WingetUpgradeId, "Upgrade an application", "Installs the newer release of an application through winget.", "apps", false,
            [new("packageId", "string", true, "The winget package id.")]),
        new(EndNotRespondingProcessId, "End a not-responding program", "Ends a program whose window has stopped responding.", "performance", false,
            [new("processId", "int", true, "The process id."), new("processName", "string", true, "The process name, to confirm the id still names it.")]),
        new(ScanId, "Run a full scan", "Starts a Microsoft Defender full scan; it runs on in the background.", "security", false, []),
    ];

    /// <summary>
    /// Returns a result for every input: an unknown id gives InvalidAction and a bad parameter
    /// InvalidParameters before any work starts, and everything after runs inside Guard.
    /// </summary>
    public async Task<ActionResultDto> ExecuteAsync(string actionId, Dictionary<string, string>? parameters, CancellationToken cancellationToken)
    {
        // Ordinal, case-sensitive match, so "Scan" is not the scan action.
        var action = Available.FirstOrDefault(item => item.Id == actionId);
        if (action is null)
        {
            return Result(actionId, ActionResultCodes.InvalidAction, $"There is no action '{actionId}'.");
        }

        // A null dictionary counts as no parameters, so an action with required ones fails
        // validation rather than throwing.
        var given = parameters ?? new Dictionary<string, string>();
        foreach (var parameter in action.Parameters)
        {
            var value = given.GetValueOrDefault(parameter.Name);
            // A blank value fails only when the parameter is required; a non-blank one must parse
            // as its type. For end-not-responding-process, processId "12a" fails as not an int,
            // while clear-browser-cache with no browser passes and clears every browser.
            if (string.IsNullOrWhiteSpace(value) ? parameter.Required : !IsValid(parameter.Type, value))
            {
                return Result(actionId, ActionResultCodes.InvalidParameters, $"'{parameter.Name}' must be a {parameter.Type}.");
            }
        }

        // Blank becomes null and other values are trimmed, so " edge " finds the edge browser.
        string? Param(string name) => string.IsNullOrWhiteSpace(given.GetValueOrDefault(name)) ? null : given[name].Trim();

        // The null-forgiving reads and the Guid.Parse and int.Parse calls rely on the validation
        // above: required parameters are non-blank and typed ones already parse.
        return await Guard(actionId, cancellationToken, () => actionId switch
        {
            ClearTempFilesId => Task.FromResult(ClearTempFiles()),
            EmptyRecycleBinId => Task.FromResult(EmptyRecycleBin()),
            ClearBrowserCacheId => Task.FromResult(ClearBrowserCache(Param("browser"))),
            DisableStartupItemId => Task.FromResult(DisableStartupItem(Param("name")!)),
            EnableStartupItemId => Task.FromResult(EnableStartupItem(Param("name")!)),
            SetPowerPlanId => SetPowerPlanAsync(Guid.Parse(Param("schemeGuid")!), cancellationToken),
            WingetUpgradeId => WingetUpgradeAsync(Param("packageId")!, cancellationToken),
            ScanId => defenderScan.StartAsync(cancellationToken),
            _ => Task.FromResult(EndNotRespondingProcess(int.Parse(Param("processId")!), Param("processName")!)),
        });
    }

    /// <summary>
    /// Types other than int and guid, "string" included, accept any non-blank text.
    /// </summary>
    private static bool IsValid(string type, string value) => type switch
    {
        "int" => int.TryParse(value, out _),
        "guid" => Guid.TryParse(value, out _),
        _ => true,
    };

    /// <summary>Whatever escapes an action still becomes a result the console can show.</summary>
    private static async Task<ActionResultDto> Guard(string actionId, CancellationToken cancellationToken, Func<Task<ActionResultDto>> run)
    {
        // run() is called inside the try, so both a synchronous throw while the switch picks its
        // task and a faulted task land in these catches.
        try
        {
            return await run();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation of the caller's own token counts as Cancelled; any other
            // OperationCanceledException falls through to ExecutionFailed.
            return Result(actionId, ActionResultCodes.Cancelled, "The action was cancelled.");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Built directly because Result has no RequiresElevation argument; Success stays
            // false.
            return new ActionResultDto(false, actionId, ActionResultCodes.ElevationRequired, "This needs administrator rights.", ex.Message, RequiresElevation: true);
        }
        catch (PlatformNotSupportedException ex)
        {
            // NoOptimizationRegistry and MacOptimizationFileSystem throw this when an action
            // reaches a registry write or the recycle bin on macOS.
            return Result(actionId, ActionResultCodes.Unsupported, "This is not available on this platform.", ex.Message);
        }
        catch (Exception ex)
        {
            // The exception's message goes into details while the short message stays generic.
            return Result(actionId, ActionResultCodes.ExecutionFailed, "The action failed.", ex.Message);
        }
    }

    /// <summary>
    /// Success follows the code: Completed, NoOp, Started and RebootRequired are successes, so an
    /// action already done still reports success, while NotFound or ProtectedTarget do not.
    /// </summary>
    private static ActionResultDto Result(string actionId, string code, string message, string? details = null, bool restartRequired = false) =>
        new(code is ActionResultCodes.Completed or ActionResultCodes.NoOp or ActionResultCodes.Started or ActionResultCodes.RebootRequired,
            actionId, code, message, details, RestartRequired: restartRequired);

    private static ActionResultDto Unsupported(string actionId) =>
        Result(actionId, ActionResultCodes.Unsupported, "This action is not available on this platform.");

    private ActionResultDto ClearTempFiles()
    {
        // Example: a temp path of C:\ has root C:\, equal after trimming, so nothing is deleted;
        // C:\Temp\ trims to C:\Temp, differs from its root and proceeds. An empty path is refused
        // the same way.
        var temp = fileSystem.TempPath;
        // A TEMP variable pointing at a drive root would make "the temp folder" the whole drive.
        if (string.IsNullOrWhiteSpace(temp) || Path.GetPathRoot(temp) is { } root && Path.TrimEndingDirectorySeparator(root) == Path.TrimEndingDirectorySeparator(temp))
        {
            return Result(ClearTempFilesId, ActionResultCodes.ProtectedTarget, "The temp folder is a drive root, so nothing was deleted.", temp);
        }

        if (!fileSystem.DirectoryExists(temp))
        {
            return Result(ClearTempFilesId, ActionResultCodes.NoOp, "There is no temp folder.");
        }

        // Only the folder's contents go; the temp folder itself stays, and the snapshot's temp
        // locations are dropped so the next read measures again.
        var cleanup = DeleteContents(temp);
        snapshot?.InvalidateTempLocations();
        return Cleaned(ClearTempFilesId, cleanup, "temporary files");
    }

    private ActionResultDto EmptyRecycleBin()
    {
        // The platform's file system decides; on macOS HasRecycleBin is false.
        if (!fileSystem.HasRecycleBin)
        {
            return Unsupported(EmptyRecycleBinId);
        }

        // The shell reports an error for emptying an empty bin, so that case is answered first.
        if (fileSystem.GetRecycleBinItemCount() == 0)
        {
            return Result(EmptyRecycleBinId, ActionResultCodes.NoOp, "The Recycle Bin is already empty.");
        }

        // Also reached when the count is unknown (null), since only a known zero is a no-op. A
        // nonzero return is shown in hex as eight digits, -1 as 0xFFFFFFFF.
        var hresult = fileSystem.EmptyRecycleBin();
        // Invalidated before the outcome is checked, so a failure also drops the cached
        // recycle-bin signal.
        signals.Invalidate();
        return hresult == 0
            ? Result(EmptyRecycleBinId, ActionResultCodes.Completed, "The Recycle Bin was emptied.")
            : Result(EmptyRecycleBinId, ActionResultCodes.ExecutionFailed, "The Recycle Bin could not be emptied.", $"HRESULT 0x{hresult:X8}");
    }

    /// <summary>Every cache folder of every browser, for the maintenance signals to measure.</summary>
    public IReadOnlyList<string> GetBrowserCacheDirectoryPaths() =>
        fileSystem.IsWindows ? Browsers.SelectMany(CacheDirectories).ToList() : Array.Empty<string>();

    /// <summary>
    /// Finds the existing cache folders of one browser's profiles; the list is empty when the
    /// browser's root folder is missing.
    /// </summary>
    private List<string> CacheDirectories(Browser browser)
    {
        var found = new List<string>();
        // The spread joins LocalAppData with the browser's segments, e.g.
        // LocalAppData\Google\Chrome\User Data.
        var root = Path.Combine([fileSystem.LocalApplicationDataPath, .. browser.Folder]);
        try
        {
            if (!fileSystem.DirectoryExists(root))
            {
                return found;
            }

            foreach (var profile in fileSystem.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(profile);
                // Chromium's User Data also holds shared folders beside the profiles; only
                // Default, Guest Profile and "Profile N" are searched, so "Profile 1" passes and
                // "Crashpad" does not.
                if (browser.Chromium && name != "Default" && name != "Guest Profile" && !name.StartsWith("Profile ", StringComparison.Ordinal))
                {
                    continue;
                }

                // Only cache folders that exist are returned, so a profile that never created a
                // given cache adds nothing for it.
                found.AddRange(browser.CacheFolders.Select(cache => Path.Combine(profile, cache)).Where(fileSystem.DirectoryExists));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable browser folder has no caches to offer; the other browsers still count.
        }

        // After an IO or access error, the folders found before it are still returned.
        return found;
    }

    /// <summary>
    /// Any process the runner reports under the browser's process name counts as running.
    /// </summary>
    private bool IsRunning(Browser browser) => processes.GetProcessesByName(browser.ProcessName).Count > 0;

    /// <summary>
    /// Exact, ordinal id match; null or an unknown id gives null.
    /// </summary>
    private static Browser? FindBrowser(string? id) => Browsers.FirstOrDefault(browser => browser.Id == id);

    /// <summary>
    /// Answers synchronously; off Windows the list is always empty.
    /// </summary>
    public Task<IReadOnlyList<RunningBrowserDto>> GetRunningBrowsersAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<RunningBrowserDto>>(fileSystem.IsWindows
            ? Browsers.Where(IsRunning).Select(browser => new RunningBrowserDto(browser.Id, browser.Label)).ToList()
            : Array.Empty<RunningBrowserDto>());

    private ActionResultDto ClearBrowserCache(string? browserId)
    {
        // A null id selects every browser; an unknown id selects none and is answered below,
        // before the platform check.
        Browser[] targets = browserId is null ? Browsers : FindBrowser(browserId) is { } browser ? [browser] : [];
        if (targets.Length == 0)
        {
            return Result(ClearBrowserCacheId, ActionResultCodes.InvalidParameters, $"There is no browser '{browserId}'.");
        }

        if (!fileSystem.IsWindows)
        {
            return Unsupported(ClearBrowserCacheId);
        }

        // A running browser holds its cache files open and rewrites them; it is stopped first
        // through the stop-browser request.
        var running = targets.Where(IsRunning).ToList();
        if (running.Count > 0)
        {
            // Details carry the running ids joined by commas, e.g. "chrome,edge", so a caller can
            // stop each through StopBrowserForCacheAsync; the message then reads "Close Google
            // Chrome and Microsoft Edge first."
            return Result(ClearBrowserCacheId, ActionResultCodes.BrowserInUse,
                $"Close {string.Join(" and ", running.Select(b => b.Label))} first.", string.Join(",", running.Select(b => b.Id)));
        }

        // Totals bytes, files and skipped files over every cache folder of every target; the zero
        // seed makes an empty folder list total nothing, which Cleaned reports as NoOp.
        var cleanup = targets.SelectMany(CacheDirectories).Select(DeleteContents)
            .Aggregate((Bytes: 0L, Files: 0, Skipped: 0), (sum, next) => (sum.Bytes + next.Bytes, sum.Files + next.Files, sum.Skipped + next.Skipped));
        // Dropped so the maintenance page measures the caches again.
        signals.Invalidate();
        return Cleaned(ClearBrowserCacheId, cleanup, "cached files");
    }

    /// <summary>Ends every process of the browser in this session so its cache can be cleared.</summary>
    public Task<ActionResultDto> StopBrowserForCacheAsync(string browserId, CancellationToken cancellationToken) =>
        Guard(StopBrowserId, cancellationToken, async () =>
        {
            // Validation runs inside Guard too, so this entry point also turns any exception into
            // a result.
            if (FindBrowser(browserId) is not { } browser)
            {
                return Result(StopBrowserId, ActionResultCodes.InvalidParameters, $"There is no browser '{browserId}'.");
            }

            if (!fileSystem.IsWindows)
            {
                return Unsupported(StopBrowserId);
            }

            var running = processes.GetProcessesByName(browser.ProcessName);
            if (running.Count == 0)
            {
                return Result(StopBrowserId, ActionResultCodes.NoOp, $"{browser.Label} is not running.");
            }

            // Only the ids actually killed are waited on below.
            var ended = new List<int>();
            foreach (var process in running)
            {
                try
                {
                    // Each process is reopened by id to confirm its name just before the kill.
                    using var target = processes.OpenProcessById(process.ProcessId);
                    // The id may have been reused since the list was read; only the browser is ended.
                    if (string.Equals(target.ProcessName, browser.ProcessName, StringComparison.OrdinalIgnoreCase) && !target.HasExited)
                    {
                        // Killing the tree also takes down the child processes the browser
                        // started.
                        target.Kill(entireProcessTree: true);
                        ended.Add(process.ProcessId);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // It exited between the list and the kill.
                }
            }

            // Every listed process had exited or changed name by the time it was opened.
            if (ended.Count == 0)
            {
                return Result(StopBrowserId, ActionResultCodes.ProcessChanged, $"{browser.Label}'s processes changed while it was being closed; try again.");
            }

            // A kill is asynchronous and the cache stays locked until every process has gone.
            var waited = Stopwatch.StartNew();
            // Polls every 100 ms; a cancelled token makes Task.Delay throw, which Guard answers as
            // Cancelled.
            while (ended.Any(processes.IsProcessRunning))
            {
                if (waited.Elapsed >= BrowserExitWait)
                {
                    return Result(StopBrowserId, ActionResultCodes.StillRunning, $"{browser.Label} is still closing.");
                }

                await Task.Delay(100, cancellationToken);
            }

            return Result(StopBrowserId, ActionResultCodes.Completed, $"{browser.Label} was closed; its cache can be cleared now.");
        });

    /// <summary>
    /// Deletes the files under a folder, then its emptied subfolders, keeping the folder itself.
    /// A file in use is counted and left; a linked folder is never followed.
    /// </summary>
    private (long Bytes, int Files, int Skipped) DeleteContents(string folder)
    {
        long bytes = 0;
        int files = 0, skipped = 0;
        // The list is materialized first, so no delete runs while the enumeration is still walking
        // the folder.
        foreach (var file in fileSystem.EnumerateFiles(folder, recursive: true).ToList())
        {
            try
            {
                // The length is read before the delete, while the file still exists, and is added
                // only once the delete succeeds.
                var length = fileSystem.GetFileLength(file);
                fileSystem.DeleteFile(file);
                bytes += length;
                files++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked or protected file counts as skipped, not as a failure of the whole
                // cleanup.
                skipped++;
            }
        }

        // Only the top-level subfolders are listed; each is deleted recursively after its files
        // are gone, and one still holding a skipped file throws and stays.
        foreach (var directory in fileSystem.EnumerateDirectories(folder).ToList())
        {
            try
            {
                // Checked here too, so a folder linking elsewhere is left alone even if the
                // enumeration returned it.
                if (!fileSystem.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
                {
                    fileSystem.DeleteDirectory(directory, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that still holds a file in use stays.
            }
        }

        return (bytes, files, skipped);
    }

    private static ActionResultDto Cleaned(string actionId, (long Bytes, int Files, int Skipped) cleanup, string what)
    {
        // Sent as details with either outcome, e.g. "3 files in use were left in place."
        var inUse = cleanup.Skipped > 0 ? $"{cleanup.Skipped} files in use were left in place." : null;
        // No file deleted is a NoOp even when some were skipped. MB divides by 1,048,576 with at
        // most one decimal: 1,572,864 bytes read 1.5 MB, 5,242,880 bytes read 5 MB.
        return cleanup.Files == 0
            ? Result(actionId, ActionResultCodes.NoOp, $"There were no {what} to delete.", inUse)
            : Result(actionId, ActionResultCodes.Completed, $"Deleted {cleanup.Files} {what} ({cleanup.Bytes / (1024d * 1024d):0.#} MB).", inUse);
    }

    /// <summary>
    /// Lists what DisableStartupItem saved, name and command, so the console can offer each one to
    /// EnableStartupItem.
    /// </summary>
    public IReadOnlyList<DisabledStartupItemDto> GetDisabledStartupItems() =>
        ReadCommands(DisabledRunKey).Select(item => new DisabledStartupItemDto(item.Name, item.Command)).ToList();

    /// <summary>The user's Run entries, less the agent's own.</summary>
    public IReadOnlyList<DisableableStartupItemDto> GetDisableableStartupItems()
    {
        // Read once for the whole list; null leaves every entry disableable.
        var own = OwnImagePath();
        return ReadCommands(RunKey).Where(item => !IsOwn(item.Command, own))
            .Select(item => new DisableableStartupItemDto(item.Name, item.Command)).ToList();
    }

    /// <summary>
    /// Off Windows nothing is read. A value whose data is not a string shows an empty command, and
    /// a value gone between listing and reading is dropped.
    /// </summary>
    private IEnumerable<(string Name, string Command)> ReadCommands(string key) =>
        !fileSystem.IsWindows ? [] : registry.GetValueNames(key)
            .Select(name => (Name: name, Value: registry.GetValue(key, name)))
            .Where(item => item.Value is not null)
            .Select(item => (item.Name, item.Value!.Data as string ?? string.Empty));

    private string? OwnImagePath()
    {
        try
        {
            // The agent's own executable path, read from its own process.
            using var self = processes.OpenProcessById(processes.CurrentProcessId);
            return self.ImagePath;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A case-insensitive substring test, so a quoted command with arguments still matches:
    /// "C:\Tools\agent.exe" --tray contains an image path of C:\Tools\agent.exe.
    /// </summary>
    private static bool IsOwn(string? command, string? ownImagePath) =>
        ownImagePath is not null && command?.Contains(ownImagePath, StringComparison.OrdinalIgnoreCase) == true;

    private ActionResultDto DisableStartupItem(string name)
    {
        if (!fileSystem.IsWindows)
        {
            return Unsupported(DisableStartupItemId);
        }

        // Checked in order: the item exists, is not the agent's own, and has no saved namesake;
        // nothing moves when any check fails.
        if (registry.GetValue(RunKey, name) is not { } value)
        {
            return Result(DisableStartupItemId, ActionResultCodes.NotFound, $"There is no startup item '{name}'.");
        }

        if (IsOwn(value.Data as string, OwnImagePath()))
        {
            return Result(DisableStartupItemId, ActionResultCodes.ProtectedTarget, "The agent's own startup item stays enabled.");
        }

        // Saving over an earlier disabled item of the same name would lose its command, so the
        // user must re-enable that one first.
        if (registry.GetValue(DisabledRunKey, name) is not null)
        {
            return Result(DisableStartupItemId, ActionResultCodes.TargetExists, $"A disabled item named '{name}' is already saved; re-enable it first.");
        }

        MoveValue(RunKey, DisabledRunKey, name, value);
        return Result(DisableStartupItemId, ActionResultCodes.Completed, $"'{name}' will no longer start when you sign in.");
    }

    private ActionResultDto EnableStartupItem(string name)
    {
        if (!fileSystem.IsWindows)
        {
            return Unsupported(EnableStartupItemId);
        }

        // Mirrors DisableStartupItem: the saved value must exist and the Run key must not already
        // hold the name.
        if (registry.GetValue(DisabledRunKey, name) is not { } saved)
        {
            return Result(EnableStartupItemId, ActionResultCodes.NotFound, $"There is no disabled startup item '{name}'.");
        }

        // A program that registered itself again since is left as it is.
        if (registry.GetValue(RunKey, name) is not null)
        {
            return Result(EnableStartupItemId, ActionResultCodes.TargetExists, $"A startup item named '{name}' already exists.");
        }

        MoveValue(DisabledRunKey, RunKey, name, saved);
        return Result(EnableStartupItemId, ActionResultCodes.Completed, $"'{name}' will start when you sign in again.");
    }

    /// <summary>Saved under the new key before it leaves the old one, so a failure between the two
    /// steps never loses the command.</summary>
    private void MoveValue(string fromKey, string toKey, string name, OptimizationRegistryValue value)
    {
        // A SetValue that throws stops the move before the delete, leaving the item where it was,
        // and Guard reports the failure.
        registry.SetValue(toKey, name, value.Copy());
        registry.DeleteValue(fromKey, name);
        // The snapshot's startup list is dropped after a move in either direction.
        snapshot?.InvalidateStartupItems();
    }

    /// <summary>
    /// A full path under the system directory, not a bare name looked up on PATH.
    /// </summary>
    private static string PowerCfg => Path.Combine(Environment.SystemDirectory, "powercfg.exe");

    public async Task<IReadOnlyList<PowerPlanDto>> GetPowerPlansAsync(CancellationToken cancellationToken)
    {
        if (!fileSystem.IsWindows)
        {
            return Array.Empty<PowerPlanDto>();
        }

        // Any nonzero exit gives an empty list, which SetPowerPlanAsync then answers as NotFound.
        var result = await processes.RunAsync(PowerCfg, ["/list"], cancellationToken, PowerCfgTimeout);
        return result.ExitCode == 0 ? ParsePowerPlans(result.Output) : Array.Empty<PowerPlanDto>();
    }

    /// <summary>
    /// Reads <c>powercfg /list</c>: "Power Scheme GUID: {guid}  (Name) *", the star marking the
    /// active plan. Only the GUID and the brackets are matched, so a localized label still parses.
    /// </summary>
    internal static IReadOnlyList<PowerPlanDto> ParsePowerPlans(string output) =>
        PowerPlanLine().Matches(output)
            .Select(match => new PowerPlanDto(match.Groups[1].Value, match.Groups[2].Value.Trim(), match.Groups[3].Success))
            .ToList();

    /// <summary>
    /// Group 1 is the GUID, group 2 everything from the bracket after it to the last closing
    /// bracket on the line, group 3 the optional star: "Power Scheme GUID:
    /// 11111111-2222-3333-4444-555555555555  (Balanced) *" gives that GUID, Balanced and active.
    /// </summary>
    [GeneratedRegex(@"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+\((.*)\)(\s*\*)?\s*$", RegexOptions.Multiline)]
    private static partial Regex PowerPlanLine();

    private async Task<ActionResultDto> SetPowerPlanAsync(Guid scheme, CancellationToken cancellationToken)
    {
        if (!fileSystem.IsWindows)
        {
            return Unsupported(SetPowerPlanId);
        }

        // The list is read again so the plan is checked against the current state; GUIDs are
        // compared parsed, so letter case does not matter.
        var plan = (await GetPowerPlansAsync(cancellationToken)).FirstOrDefault(p => Guid.TryParse(p.SchemeGuid, out var id) && id == scheme);
        if (plan is null)
        {
            return Result(SetPowerPlanId, ActionResultCodes.NotFound, "There is no such power plan.");
        }

        if (plan.IsActive)
        {
            return Result(SetPowerPlanId, ActionResultCodes.NoOp, $"'{plan.Name}' is already the active plan.");
        }

        // The GUID is passed on exactly as powercfg printed it.
        var result = await processes.RunAsync(PowerCfg, ["/setactive", plan.SchemeGuid], cancellationToken, PowerCfgTimeout);
        return result.ExitCode == 0
            ? Result(SetPowerPlanId, ActionResultCodes.Completed, $"'{plan.Name}' is now the active plan.")
            : Result(SetPowerPlanId, ActionResultCodes.ExecutionFailed, "The power plan could not be switched.", Tail(result));
    }

    /// <summary>
    /// WingetLocator searches with this file system's LocalApplicationDataPath and FileExists; null
    /// is taken to mean winget is not installed.
    /// </summary>
    private string? Winget() => WingetLocator.Find(fileSystem.LocalApplicationDataPath, fileSystem.FileExists);

    /// <summary>The applications winget can upgrade, with their installed version.</summary>
    public async Task<WingetApplicationDiscoveryDto> GetWingetApplicationsAsync(CancellationToken cancellationToken)
    {
        if (!fileSystem.IsWindows)
        {
            return new WingetApplicationDiscoveryDto(false, "winget runs on Windows only.", []);
        }

        if (Winget() is not { } winget)
        {
            return new WingetApplicationDiscoveryDto(false, "winget is not installed.", []);
        }

        try
        {
            // Lists upgrades from the winget source only, with agreements accepted and no prompts.
            var result = await processes.RunAsync(winget, ["upgrade", "--source", "winget", "--accept-source-agreements", "--disable-interactivity"], cancellationToken, WingetListTimeout);
            // A table that does not parse gives null, answered as unreadable rather than as zero
            // upgrades.
            return InstalledAppsService.ParseUpgradeTable(result.Output) is { } updates
                ? new WingetApplicationDiscoveryDto(true, $"{updates.Count} applications can be upgraded.",
                    updates.Select(update => new WingetApplicationDto(update.Name, update.Id, "winget", update.Installed)).ToList())
                : new WingetApplicationDiscoveryDto(false, "winget's answer could not be read.", []);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller; any other failure becomes an
            // unavailable answer carrying its message.
            return new WingetApplicationDiscoveryDto(false, $"winget could not be run: {ex.Message}", []);
        }
    }

    private async Task<ActionResultDto> WingetUpgradeAsync(string packageId, CancellationToken cancellationToken)
    {
        // Off Windows or without winget the upgrade answers Unsupported, not NotFound.
        if (!fileSystem.IsWindows || Winget() is not { } winget)
        {
            return Unsupported(WingetUpgradeId);
        }

        // --exact makes winget match the id as given rather than as a partial query.
        var result = await processes.RunAsync(winget,
            ["upgrade", "--id", packageId, "--exact", "--source", "winget", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity"],
            cancellationToken, WingetUpgradeTimeout);
        // winget's codes are HRESULTs that are negative as an int, so they are compared as
        // unsigned bits: exit -1978335189 is 0x8A15002B.
        return unchecked((uint)result.ExitCode) switch
        {
            0 => Result(WingetUpgradeId, ActionResultCodes.Completed, $"{packageId} was upgraded."),
            WingetUpdateNotApplicable => Result(WingetUpgradeId, ActionResultCodes.NoOp, $"{packageId} is already up to date."),
            WingetNoApplicationsFound => Result(WingetUpgradeId, ActionResultCodes.NotFound, $"winget does not know {packageId}."),
            WingetRebootRequiredToFinish => Result(WingetUpgradeId, ActionResultCodes.RebootRequired, $"{packageId} was upgraded; restart to finish.", restartRequired: true),
            _ => Result(WingetUpgradeId, ActionResultCodes.ExecutionFailed, $"{packageId} could not be upgraded.", $"exit 0x{result.ExitCode:X8}: {Tail(result)}"),
        };
    }

    private static string Tail(OptimizationProcessResult result)
    {
        // Prefers stderr, falling back to stdout, and keeps the last 500 characters, so a long log
        // is cut from its start.
        var text = (string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error).Trim();
        return text.Length > 500 ? text[^500..] : text;
    }

    private ActionResultDto EndNotRespondingProcess(int processId, string processName)
    {
        // Checked on the given name and id before anything is read; the agent itself and every
        // CriticalProcesses name, in any letter case, are never ended.
        if (processId == processes.CurrentProcessId || CriticalProcesses.Contains(processName))
        {
            return Result(EndNotRespondingProcessId, ActionResultCodes.ProtectedTarget, $"{processName} is protected and was not ended.");
        }

        // The id must still be in the not-responding list now; a program that recovered is left
        // alone.
        var hung = processes.GetNotRespondingProcesses().FirstOrDefault(process => process.ProcessId == processId);
        if (hung is null)
        {
            // Absent from the list but alive means it responds again (NoOp); not alive means it
            // exited (NotFound).
            return processes.IsProcessRunning(processId)
                ? Result(EndNotRespondingProcessId, ActionResultCodes.NoOp, $"{processName} is responding again.")
                : Result(EndNotRespondingProcessId, ActionResultCodes.NotFound, $"{processName} is no longer running.");
        }

        IOptimizationProcessTarget target;
        try
        {
            // An ArgumentException from opening the id is answered as NotFound.
            target = processes.OpenProcessById(processId);
        }
        catch (ArgumentException)
        {
            return Result(EndNotRespondingProcessId, ActionResultCodes.NotFound, $"{processName} is no longer running.");
        }

        // Declared after the try, so every later return disposes the opened process.
        using var opened = target;
        // The id could name another program by now; only the one the user chose is ended.
        if (!string.Equals(hung.ProcessName, processName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(target.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
        {
            // Both the hung-list entry and the reopened process must carry the requested name.
            return Result(EndNotRespondingProcessId, ActionResultCodes.ProcessChanged, $"Process {processId} is no longer {processName}.");
        }

        // Read before the kill, while the process is still open, for restarting Explorer below.
        var image = target.ImagePath;
        // entireProcessTree is false here, unlike when a browser is stopped.
        target.Kill(entireProcessTree: false);
        snapshot?.InvalidateProcesses();
        // Explorer is the shell: ended and not restarted, it would leave no taskbar or desktop.
        if (string.Equals(processName, "explorer", StringComparison.OrdinalIgnoreCase) && !processes.StartDetached(image ?? "explorer.exe"))
        {
            // Falls back to the name explorer.exe when the image path could not be read; a start
            // that fails leaves the user to start it.
            return Result(EndNotRespondingProcessId, ActionResultCodes.UserInteractionRequired, "Explorer was ended but did not restart; start it from Task Manager.");
        }

        return Result(EndNotRespondingProcessId, ActionResultCodes.Completed, $"{processName} was ended.");
    }
}
