using System.Collections.Concurrent;
using System.IO;
using System.IO.Enumeration;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// File-system crawl of a local drive or folder that builds a size tree.
///
/// Design choices:
/// - A depth limit (default 4) plus per-folder top-N compaction keeps the
///   returned tree small.
/// - Async job + polling: a full-drive crawl can take a long time, so the
///   API returns a status and the caller polls until it completes.
/// - Cancellation through a token checked between directory entries.
/// - UNC roots are refused up-front; the share must be scanned from a
///   mapped drive letter.
/// </summary>
public sealed class StorageScanService
{
    private const int DefaultMaxDepth = 4;
    private const int DefaultTopN = 20;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN — set on cloud-only
    /// placeholders, whose bytes do not exist on this disk.</summary>
    internal const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS — set on files whose
    /// data is not held on the local disk.</summary>
    internal const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// Never read: reading a placeholder's data would download it to disk.
    private const FileAttributes OnlineOnlyAttributes =
        RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline;

    private readonly LastStorageScanStore? _lastScans;
    private readonly CloudStorageDetector? _cloud;
    private readonly Func<string, uint?> _volumeSerial;
    private readonly ConcurrentDictionary<string, ScanJob> _jobs = new();
    private readonly object _driveSaveGate = new();

    public StorageScanService(
        LastStorageScanStore? lastScans = null,
        CloudStorageDetector? cloud = null,
        Func<string, uint?>? volumeSerial = null)
    {
        _lastScans = lastScans;
        _cloud = cloud;
        _volumeSerial = volumeSerial ?? ReadVolumeSerial;
    }

    private static uint? ReadVolumeSerial(string driveRoot)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Any failure reading the serial yields null, except out-of-memory, which is let through.
        try { return WindowsVolumeFacts.Read(driveRoot)?.VolumeSerial; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Resolves the serial of the volume a path sits on.
    /// </summary>
    private uint? VolumeSerialOf(string path)
    {
        var root = Path.GetPathRoot(path);
        return string.IsNullOrEmpty(root) ? null : _volumeSerial(root);
    }

    /// <summary>
    /// True when the entry is not materialised on the local volume, so its
    /// byte length cannot be counted without triggering a recall.
    /// </summary>
    internal static bool IsOnlineOnly(FileAttributes attributes) =>
        (attributes & OnlineOnlyAttributes) != 0;

    public IReadOnlyList<StorageDriveDto> GetDrives()
    {
        var results = new List<StorageDriveDto>();
        foreach (var d in SystemInfoService.ListDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                // Only fixed and removable drives are listed; network and optical drives are left
                // out.
                if (d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var label = SystemInfoService.VolumeLabel(d) ?? d.DriveType.ToString();
                results.Add(new StorageDriveDto(
                    d.Name,
                    label,
                    Math.Max(0L, d.TotalSize),
                    Math.Max(0L, d.AvailableFreeSpace),
                    d.DriveType == DriveType.Fixed ? _cloud?.DriveProvider(d.Name) : null));
            }
            catch { /* skip drives that throw enumerating */ }
        }
        return results;
    }

    public StorageScanStatusDto StartScan(StorageScanRequest request)
    {
        // Eviction runs only when a job is started or reopened. Status polls never remove
        // anything.
        EvictExpiredJobs();
        var normalized = NormalizeRoot(request.RootPath);
        if (normalized is null)
            return Failed(request.RootPath, "Invalid or inaccessible root path.");

        // A drive served by a cloud provider is not a local disk, so it is
        // not scanned.
        var root = Path.GetPathRoot(normalized);
        if (root is not null)
        {
            var provider = _cloud?.DriveProvider(root);
            if (provider is not null)
                return Failed(request.RootPath, $"{root} is {provider} cloud storage, not a disk on this PC, so it is not scanned.");
        }

        // Out-of-range requests are clamped, not rejected. A missing MaxDepth becomes 4 and 12
        // becomes 8; TopN 0 becomes 1 and 500 becomes 100.
        var maxDepth = Math.Clamp(request.MaxDepth ?? DefaultMaxDepth, 1, 8);
        var topN = Math.Clamp(request.TopN ?? DefaultTopN, 1, 100);

        var scanId = Guid.NewGuid().ToString("n");
        var cts = new CancellationTokenSource();
        var job = new ScanJob(scanId, normalized, cts);
        _jobs[scanId] = job;

        // Sync roots are read once, on the calling thread, before the crawl starts.
        var context = new ScanContext(maxDepth, topN, job, cts.Token, ReadSyncRoots());

        _ = Task.Run(() =>
        {
            try
            {
                var name = GetDisplayName(normalized);
                var result = Scan(normalized, name, 0, context);
                job.Root = result.Node;
                Volatile.Write(ref job.CurrentPathRef, null);
                var completed = DateTimeOffset.UtcNow;
                // The save runs before CompletedAt is set. Eviction skips jobs with no
                // CompletedAt, so the job cannot be dropped mid-save.
                RememberLastScan(job, result.Node, completed);
                job.CompletedAt = completed;
                // State is written last. Root and CompletedAt are assigned first, and State is
                // volatile, so a poller that reads "completed" also sees the tree.
                job.State = "completed";
            }
            catch (OperationCanceledException)
            {
                job.State = "cancelled";
            }
            catch (Exception ex)
            {
                job.State = "failed";
                job.Error = ex.Message;
            }
            finally
            {
                // This keeps the completion time on success. Cancelled and failed jobs get one
                // here so eviction can reclaim them.
                job.CompletedAt ??= DateTimeOffset.UtcNow;
                // After this, Cancel on the job hits a disposed source. The empty catch in Cancel
                // absorbs that.
                cts.Dispose();
            }
        });

        return Snapshot(job);
    }

    /// <summary>
    /// A job that never ran still reports like any other, so the caller has
    /// one polling path instead of two.
    /// </summary>
    private StorageScanStatusDto Failed(string rootPath, string error)
    {
        var scanId = Guid.NewGuid().ToString("n");
        // A request may carry no root path. The job then reports an empty one.
        var job = new ScanJob(scanId, rootPath ?? string.Empty, new CancellationTokenSource())
        {
            State = "failed",
            Error = error,
            CompletedAt = DateTimeOffset.UtcNow
        };
        // The failed job is registered so GetStatus can find it. Eviction drops it like any
        // finished job.
        _jobs[scanId] = job;
        return Snapshot(job);
    }

    /// <summary>
    /// Maps each registered cloud sync-root folder to its provider's display
    /// name, so matching folders in the tree can be labelled.
    /// </summary>
    private Dictionary<string, string> ReadSyncRoots()
    {
        var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_cloud is null) return roots;
        try
        {
            foreach (var root in _cloud.SyncRoots())
                foreach (var folder in root.Paths)
                    roots.TryAdd(TrimSeparators(folder), root.DisplayName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // a broken registry hive must not abort a scan that does not need it
        }
        return roots;
    }

    private static string TrimSeparators(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // "C:\" trims to "C:", and the separator is put back so a drive-root sync root still
        // matches. "C:\Users\" becomes "C:\Users".
        return trimmed.Length == 2 && trimmed[1] == ':' // a bare drive root, not emptiness
            ? trimmed + Path.DirectorySeparatorChar
            : trimmed;
    }

    public StorageScanStatusDto? GetStatus(string scanId) =>
        _jobs.TryGetValue(scanId, out var job) ? Snapshot(job) : null;

    public StorageScanStatusDto? Cancel(string scanId)
    {
        if (!_jobs.TryGetValue(scanId, out var job)) return null;
        try { job.Cts.Cancel(); } catch { }
        return Snapshot(job);
    }

    private ScanResult Scan(string path, string name, int depth, ScanContext context)
    {
        context.Token.ThrowIfCancellationRequested();
        Volatile.Write(ref context.Job.CurrentPathRef, path);

        long totalBytes = 0;
        long totalFiles = 0;
        // The depth limit only shapes the returned tree. Subfolders below it are still crawled, so
        // totals stay exact, but their nodes are not kept.
        var atMaxDepth = depth >= context.MaxDepth;
        List<StorageScanNodeDto>? children = atMaxDepth ? null : new();

        // EnumerationOptions.IgnoreInaccessible=true makes the enumerator
        // silently skip access-restricted children instead of throwing, so
        // the operator gets a partial map instead of nothing. Hidden and
        // system entries, skipped by default, hold real bytes and are counted.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = 0
        };

        // The enumerator transform reads attributes and path from the
        // already-fetched native entry, no per-entry recheck syscall.
        var dirs = new List<(string path, FileAttributes attributes)>();
        try
        {
            var enumerable = new FileSystemEnumerable<(string path, FileAttributes attributes, bool isDirectory)>(
                path,
                static (ref FileSystemEntry entry) =>
                    (entry.ToFullPath(), entry.Attributes, entry.IsDirectory),
                options);

            foreach (var child in enumerable)
            {
                context.Token.ThrowIfCancellationRequested();

                var (childPath, childAttributes, isDirectory) = child;

                if (isDirectory)
                {
                    // Folders are only collected here and scanned after this enumeration has
                    // finished. That closes this folder's handle before descending.
                    dirs.Add((childPath, childAttributes));
                    continue;
                }

                // No open, no byte read. An online-only placeholder is
                // counted as empty.
                long fileLen = 0L;
                if (!IsOnlineOnly(childAttributes))
                {
                    try { fileLen = new FileInfo(childPath).Length; }
                    catch { /* unreadable file — count as 0 bytes */ }
                }
                // An online-only or unreadable file adds 0 bytes but still counts as one file.
                totalBytes += fileLen;
                totalFiles++;
                // These counters are shared with the status poller, hence Interlocked.
                Interlocked.Increment(ref context.Job.ItemsScanned);
                Interlocked.Add(ref context.Job.BytesScanned, fileLen);
                children?.Add(new StorageScanNodeDto(
                    Path.GetFileName(childPath), childPath, fileLen, 1, false, null, null));
            }
        }
        catch (OperationCanceledException)
        {
            // This must come before the bare catch below, or cancellation would be swallowed and
            // the scan would keep going.
            throw;
        }
        catch
        {
            // Swallow setup-time enumeration failures (e.g. root is a
            // file, not a directory). Per-entry IO errors are absorbed
            // by IgnoreInaccessible above.
        }

        foreach (var dir in dirs)
        {
            context.Token.ThrowIfCancellationRequested();
            // A symbolic link or junction leads to a folder counted where it really lives, or
            // back up the tree, so it is not followed.
            if ((dir.attributes & FileAttributes.ReparsePoint) != 0 && new DirectoryInfo(dir.path).LinkTarget is not null)
                continue;
            // ItemsScanned counts folders as well as files. A skipped link is not counted.
            Interlocked.Increment(ref context.Job.ItemsScanned);

            // Folders flagged recall-on-open are summarised without
            // enumerating them.
            var childResult = (dir.attributes & RecallOnOpen) != 0
                ? OnlineOnlyFolder(dir.path, context)
                : Scan(dir.path, GetDisplayName(dir.path), depth + 1, context);
            totalBytes += childResult.SizeBytes;
            totalFiles += childResult.FileCount;
            children?.Add(childResult.Node);
        }

        // At the depth limit no child nodes are kept, so the node has null children rather than an
        // empty list.
        var pruned = !atMaxDepth && children is not null
            ? PruneTopN(children, context.TopN, path)
            : null;

        var folderNode = new StorageScanNodeDto(name, path, totalBytes, totalFiles, true, pruned,
            context.SyncRoots.TryGetValue(TrimSeparators(path), out var label) ? label : null);

        return new ScanResult(totalBytes, totalFiles, folderNode);
    }

    /// <summary>
    /// An online-only folder is summarised as empty without being
    /// enumerated at all.
    /// </summary>
    private static ScanResult OnlineOnlyFolder(string path, ScanContext context) =>
        new(0, 0, new StorageScanNodeDto(
            GetDisplayName(path), path, 0, 0, true, null,
            context.SyncRoots.TryGetValue(TrimSeparators(path), out var label) ? label : null));

    /// <summary>
    /// Keeps the top-N largest children at this level and rolls every other
    /// child up into a synthetic "(smaller items)" node so tree totals
    /// still reconcile against the true folder size.
    /// </summary>
    private static IReadOnlyList<StorageScanNodeDto> PruneTopN(
        List<StorageScanNodeDto> children,
        int topN,
        string parentPath)
    {
        // Sorting is in place and largest first. Equal sizes can come out in any order. A list
        // that already fits is returned sorted but otherwise unchanged.
        children.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));
        if (children.Count <= topN) return children;
        // For example, 25 children with topN 20 give 20 nodes plus one "(smaller items)" node that
        // sums the other 5, so 21 nodes in all.
        var head = children.Take(topN).ToList();
        // Roll up the truncated tail: sum(children) + (smaller items) equals
        // the folder size.
        long pruneBytes = 0;
        long pruneFiles = 0;
        foreach (var dropped in children.Skip(topN))
        {
            pruneBytes += dropped.SizeBytes;
            pruneFiles += dropped.FileCount;
        }
        head.Add(new StorageScanNodeDto(
            "(smaller items)",
            parentPath,
            pruneBytes,
            pruneFiles,
            false,
            null,
            null));
        return head;
    }

    private static string GetDisplayName(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        // A drive root has no file name, so "D:\" is shown as "D:\".
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>
    /// Validates an inbound scan root. Returns null when the path is
    /// disallowed or unresolvable. UNC paths are rejected.
    /// </summary>
    private static string? NormalizeRoot(string? rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath)) return null;
        string full;
        try { full = Path.GetFullPath(rootPath); }
        catch { return null; }
        // This also rejects "\\?\" and "\\.\" device paths, since GetFullPath keeps their leading
        // backslashes.
        if (full.StartsWith("\\\\", StringComparison.Ordinal)) return null;
        if (!Path.IsPathRooted(full)) return null;
        if (!Directory.Exists(full)) return null;
        return full;
    }

    /// <summary>
    /// Hands a completed job's tree to <see cref="LastStorageScanStore"/>.
    /// A whole-drive scan saves a summary and the full tree under its drive;
    /// a folder scan is grafted into the drive's saved tree instead. Both are
    /// stamped with the volume serial.
    /// </summary>
    private void RememberLastScan(ScanJob job, StorageScanNodeDto root, DateTimeOffset completedAt)
    {
        if (_lastScans is null) return;
        var folderVolume = VolumeSerialOf(job.RootPath);
        // "D:\" equals its own root and counts as a whole drive. "D:\Photos" has root "D:\" and is
        // grafted.
        var isWholeDrive = string.Equals(Path.GetPathRoot(job.RootPath), job.RootPath,
            StringComparison.OrdinalIgnoreCase);
        if (!isWholeDrive)
        {
            try { _lastScans.GraftTree(root, folderVolume); }
            catch (Exception e) when (e is not OperationCanceledException) { /* best effort */ }
            return;
        }
        // The lock keeps two finishing drive scans from interleaving their summary and tree
        // writes.
        lock (_driveSaveGate)
        {
            try
            {
                _lastScans.Save(LastStorageScanStore
                    .Summarize(root, job.StartedAt, completedAt) with { VolumeSerial = folderVolume });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // best effort: the scan result is already in hand
                return;
            }

            try
            {
                _lastScans.SaveTree(new StorageSavedScanTreeDto(
                    job.RootPath, job.StartedAt, completedAt,
                    Interlocked.Read(ref job.ItemsScanned), Interlocked.Read(ref job.BytesScanned),
                    root, folderVolume));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The two stores cannot be committed atomically, so remove
                // the tree entry when saving it failed.
                try { _lastScans.DeleteTree(job.RootPath); }
                catch (Exception cleanupEx) when (cleanupEx is not OperationCanceledException) { }
            }
        }
    }

    public IReadOnlyList<StorageSavedScanDto> ListSaved()
    {
        try { return _lastScans?.ListTrees(_volumeSerial) ?? Array.Empty<StorageSavedScanDto>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable listing looks like an empty one, not an error.
            return Array.Empty<StorageSavedScanDto>();
        }
    }

    /// <summary>Rebuilds a job for a tree that was finished earlier, so the
    /// poller sees <c>completed</c> at once rather than running a second
    /// traversal.</summary>
    public StorageScanStatusDto? OpenSaved(string rootPath)
    {
        EvictExpiredJobs();
        var full = NormalizeRoot(rootPath);
        var saved = full is null ? null : _lastScans?.ReadTree(full);
        if (saved is null) return null;

        // A serial the volume does not hold is a different device, and a
        // missing current serial is treated as one: better no answer than
        // another device's tree.
        if (!LastStorageScanStore.SameVolume(saved.VolumeSerial, VolumeSerialOf(full!)))
            return null;

        var scanId = Guid.NewGuid().ToString("n");
        // The job takes the saved tree's root path, not the caller's spelling of it.
        var job = new ScanJob(scanId, saved.RootPath, new CancellationTokenSource(), saved.StartedAt)
        {
            ItemsScanned = saved.ItemsScanned,
            BytesScanned = saved.BytesScanned,
            Root = saved.Root,
            CompletedAt = saved.CompletedAt,
            // Lets the retention eviction reclaim this job counted from now
            // rather than from the original scan's completion.
            KeptFrom = DateTimeOffset.UtcNow,
            State = "completed"
        };
        // The job never runs, so its source is disposed at once. Cancel tolerates that.
        job.Cts.Dispose();
        _jobs[scanId] = job;
        return Snapshot(job);
    }

    /// <summary>
    /// Each job holds an in-memory tree, so finished jobs are dropped once
    /// their reference time is older than this, instead of pinning memory
    /// for the life of the service. Running jobs are never dropped.
    /// </summary>
    private static readonly TimeSpan JobRetention = TimeSpan.FromMinutes(10);

    private void EvictExpiredJobs()
    {
        var cutoff = DateTimeOffset.UtcNow - JobRetention;
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var pair in _jobs)
        {
            // No reference time means the job is still running, so it is kept. KeptFrom takes
            // precedence over CompletedAt.
            var reference = pair.Value.KeptFrom ?? pair.Value.CompletedAt;
            if (reference is not { } finished || finished >= cutoff)
                continue;
            // TryRemove, not indexer removal: two calls can reach here together.
            _jobs.TryRemove(pair.Key, out _);
        }
    }

    private static StorageScanStatusDto Snapshot(ScanJob job)
    {
        // State is read once, so the status text and the decision to include Root come from the
        // same value.
        var state = job.State;
        return new StorageScanStatusDto(
            job.ScanId,
            state,
            job.RootPath,
            Interlocked.Read(ref job.ItemsScanned),
            Interlocked.Read(ref job.BytesScanned),
            Volatile.Read(ref job.CurrentPathRef),
            job.Error,
            job.StartedAt,
            job.CompletedAt,
            state == "completed" ? job.Root : null);
    }

    private sealed class ScanJob
    {
        public ScanJob(string scanId, string rootPath, CancellationTokenSource cts, DateTimeOffset? startedAt = null)
        {
            ScanId = scanId;
            RootPath = rootPath;
            Cts = cts;
            StartedAt = startedAt ?? DateTimeOffset.UtcNow;
        }

        public string ScanId { get; }
        public string RootPath { get; }
        public CancellationTokenSource Cts { get; }

        /// <summary>volatile: polled from another thread on every status request.</summary>
        public volatile string State = "running";

        public long ItemsScanned;
        public long BytesScanned;
        public string? CurrentPathRef;
        /// <summary>
        /// When the job began. For a reopened job this is the original scan's
        /// start time.
        /// </summary>
        public DateTimeOffset StartedAt { get; }
        public string? Error;
        public DateTimeOffset? CompletedAt;
        public StorageScanNodeDto? Root;

        /// <summary>
        /// Eviction's reference point for a reopened saved job. Null otherwise,
        /// when the reference is <see cref="CompletedAt"/>.
        /// </summary>
        public DateTimeOffset? KeptFrom;
    }

    private sealed class ScanContext
    {
        public int MaxDepth { get; }
        public int TopN { get; }
        public ScanJob Job { get; }
        public CancellationToken Token { get; }
        public IReadOnlyDictionary<string, string> SyncRoots { get; }

        public ScanContext(int maxDepth, int topN, ScanJob job, CancellationToken token, IReadOnlyDictionary<string, string> syncRoots)
        {
            MaxDepth = maxDepth;
            TopN = topN;
            Job = job;
            Token = token;
            SyncRoots = syncRoots;
        }
    }

    private readonly record struct ScanResult(
        long SizeBytes,
        long FileCount,
        StorageScanNodeDto Node);
}
