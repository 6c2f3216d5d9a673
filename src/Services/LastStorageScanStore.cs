/*
 * Keeps two kinds of persisted scan data in one directory: a JSON array holding one summary per
 * drive root, and one JSON file per drive letter holding a full scan tree. Summarize builds a
 * summary from a finished tree, and Save merges it into the array under _gate. Tree files are
 * written, read, deleted and grafted under _treeGate. GraftTree reads a saved tree, swaps in one
 * rescanned folder and writes it back through SaveTree's temporary-file-then-move path. ListTrees
 * joins the two by listing summaries whose tree file exists and whose volume serial still matches.
 */
using System.Text.Json;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>The newest completed scan for each root, restored after reopening.</summary>
public sealed class LastStorageScanStore
{
    public const string FileName = "last-disk-scans.json";

    /// <summary>How much the restored top-level folder list keeps.</summary>
    public const int TopFolders = 8;

    /// <summary>Subfolders preserved under each top folder on reopen — enough to drill one level into a large folder instead of a flat list.</summary>
    public const int TopSubfolders = 3;

    /// <summary>
    /// Number of biggest files kept in a summary, chosen across all personal root items except
    /// anything inside a folder named AppData.
    /// </summary>
    public const int LargestFiles = 6;
    private const string UsersName = "Users";

    /// <summary>
    /// Each folder level adds a nested object and Children array, so deep trees would exceed the
    /// serializer's default depth; a tree deeper than this limit still makes serialization throw
    /// JsonException.
    /// </summary>
    public const int TreeJsonMaxDepth = 512;

    /// <summary>
    /// Matched only against the names of the root's immediate items, both for the system category
    /// and to exclude items from the personal lists.
    /// </summary>
    private static readonly HashSet<string> SystemNames = new(StringComparer.OrdinalIgnoreCase) { "Windows", "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp", "Recovery", "System Volume Information" };
    private static readonly HashSet<string> ProgramNames = new(StringComparer.OrdinalIgnoreCase) { "Program Files", "Program Files (x86)", "ProgramData" };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = TreeJsonMaxDepth };

    private readonly string _filePath;
    /// <summary>
    /// Two separate locks, so writing a large tree file does not hold up reading or saving the
    /// summary array.
    /// </summary>
    private readonly object _gate = new();
    private readonly object _treeGate = new();

    public LastStorageScanStore(string filePath)
    {
        _filePath = filePath;
    }

    public static LastStorageScanStore BesideHistory(string historyPath)
    {
        // Falls back to the current directory when no directory name can be taken from
        // historyPath.
        return new LastStorageScanStore(Path.Combine(Path.GetDirectoryName(historyPath) ?? ".", FileName));
    }

    public IReadOnlyList<StorageLastScanDto> ReadAll()
    {
        lock (_gate)
        {
            // Sorting by root gives a stable order, for example C:\ before D:\ whatever order the
            // file stored them in.
            return Load().Values
                .OrderBy(scan => scan.RootPath, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    public void Save(StorageLastScanDto scan)
    {
        lock (_gate)
        {
            // A file that cannot be read now throws rather than being overwritten by this scan
            // alone, which would erase every other drive's summary.
            var scans = Load(throwOnReadError: true);
            scans[scan.RootPath] = scan;
            // GetFullPath lets a bare file name still yield a directory to create.
            var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            Directory.CreateDirectory(directory!);
            // The whole array is written to a sibling first and then moved over the real file, so
            // a failed write leaves the previous summaries intact.
            var temporary = _filePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(scans.Values.ToArray(), Json));
            File.Move(temporary, _filePath, overwrite: true);
        }
    }

    /// <summary>Persists an entire scan one volume per file. Writing to a temporary sibling makes replacement atomic on the same disk.</summary>
    public void SaveTree(StorageSavedScanTreeDto scan)
    {
        // Anything but a drive root such as "C:" or "D:\" has no tree file and is silently not
        // saved.
        var path = TreePath(scan.RootPath);
        if (path is null)
        {
            return;
        }

        // Holding the lock through write and move keeps two writers from sharing the same
        // temporary file.
        lock (_treeGate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            try
            {
                using (var stream = File.Create(temporary))
                {
                    JsonSerializer.Serialize(stream, scan, Json);
                }

                File.Move(temporary, path, overwrite: true);
            }
            catch
            {
                // The partial temporary file is removed, and a failure to remove it is swallowed
                // so the original exception is the one rethrown.
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }

                throw;
            }
        }
    }

    /// <summary>Removes one volume's full scan. Absent files are already the desired state.</summary>
    public void DeleteTree(string rootPath)
    {
        var path = TreePath(rootPath);
        if (path is null)
        {
            return;
        }

        lock (_treeGate)
        {
            File.Delete(path);
        }
    }

    public StorageSavedScanTreeDto? ReadTree(string rootPath)
    {
        var path = TreePath(rootPath);
        if (path is null)
        {
            return null;
        }

        lock (_treeGate)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                StorageSavedScanTreeDto? tree;
                using (var stream = File.OpenRead(path))
                {
                    tree = JsonSerializer.Deserialize<StorageSavedScanTreeDto>(stream, Json);
                }

                // A file whose stored root differs is ignored. Roots compare case-insensitively,
                // so "c:\" finds a tree saved as "C:\", but "C:" does not find it even though both
                // map to the same file.
                return tree is not null && string.Equals(tree.RootPath, rootPath, StringComparison.OrdinalIgnoreCase)
                    ? tree
                    : null;
            }
            catch (JsonException)
            {
                try
                {
                    // The unparsable file is deleted so later reads and ListTrees stop offering
                    // it; if deletion fails, the read still returns null.
                    File.Delete(path);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }

                return null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Splices a newly scanned folder into the volume's saved tree. Returns false when nothing could be done.
    /// </summary>
    public bool GraftTree(StorageScanNodeDto folder, uint? volumeSerial = null)
    {
        // For "D:\Games\Save" this gives "D:\"; a relative path gives an empty root, which
        // TreePath rejects.
        var root = Path.GetPathRoot(folder.Path);
        if (root is null || TreePath(root) is null)
        {
            return false;
        }

        // ReadTree and SaveTree take this same lock again, which a C# lock allows on the same
        // thread; holding it across read, replace and save keeps another write from landing in
        // between.
        lock (_treeGate)
        {
            var tree = ReadTree(root);
            // A tree saved without a serial, or a call without one, accepts the graft on any
            // volume.
            if (tree is null || !SameVolume(tree.VolumeSerial, volumeSerial))
            {
                return false;
            }

            // found stays false when the folder is not a directory of the saved tree, for example
            // one created after the full scan.
            var replaced = Replace(tree.Root, folder, out var found);
            if (!found)
            {
                return false;
            }

            SaveTree(tree with { Root = replaced });
            return true;
        }
    }

    /// <summary>Returns a copy with the matching folder swapped in. Only the spine of matching folders is copied; the rest of the tree is shared, so a one-folder scan does not reallocate the whole volume.</summary>
    private static StorageScanNodeDto Replace(StorageScanNodeDto node, StorageScanNodeDto replacement, out bool found)
    {
        found = false;
        // Paths compare case-insensitively, and the root itself can match, which replaces the
        // whole tree.
        if (node.IsDirectory && string.Equals(node.Path, replacement.Path, StringComparison.OrdinalIgnoreCase))
        {
            found = true;
            return replacement;
        }

        var children = node.Children;
        if (children is null || !IsUnder(replacement.Path, node.Path))
        {
            // Only a folder under this one can be among its children — an unrelated subtree is returned unsearched.
            return node;
        }

        var copy = new StorageScanNodeDto[children.Count];
        for (var i = 0; i < children.Count; i++)
        {
            // Once the match is found, the remaining children are reused as they are; file entries
            // are never searched.
            copy[i] = !found && children[i].IsDirectory
                ? Replace(children[i], replacement, out found)
                : children[i];
        }

        // Without a match the fresh array is dropped and the original node is returned unchanged.
        return found ? node with { Children = copy } : node;
    }

    private static bool IsUnder(string path, string folder)
    {
        // For "C:\Users" the prefix is "C:\Users\", so "C:\UsersOld\x" is not under it; a root
        // like "C:\" already ends in a separator.
        var prefix = folder.EndsWith('\\') || folder.EndsWith('/') ? folder : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<StorageSavedScanDto> ListTrees(Func<string, uint?>? volumeSerial = null)
    {
        // Only roots that have both a summary entry and a tree file are listed; the serial
        // callback runs once per such root.
        return ReadAll()
            .Where(scan =>
            {
                var path = TreePath(scan.RootPath);
                return path is not null && File.Exists(path);
            })
            .Where(scan => volumeSerial is null || SameVolume(scan.VolumeSerial, volumeSerial(scan.RootPath)))
            .Select(scan => new StorageSavedScanDto(scan.RootPath, scan.CompletedAt))
            .ToArray();
    }

    public static bool SameVolume(uint? saved, uint? current)
    {
        // An unknown serial on either side counts as a match: saved 7 with current null is true, 7
        // against 9 is false.
        return !saved.HasValue || !current.HasValue || saved.Value == current.Value;
    }

    private string? TreePath(string rootPath)
    {
        var length = rootPath.Length;
        // Accepts "C:", "c:\" or "D:/"; rejects "C:\Users", UNC roots and a non-letter drive such
        // as "1:".
        if (length is < 2 or > 3 || !char.IsAsciiLetter(rootPath[0]) || rootPath[1] != ':' || length == 3 && rootPath[2] is not ('/' or '\\'))
        {
            return null;
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath)) ?? ".";
        // Upper-casing the letter sends "c:\" and "C:" to the same file, last-disk-scan-C.json.
        return Path.Combine(directory, $"last-disk-scan-{char.ToUpperInvariant(rootPath[0])}.json");
    }

    public static StorageLastScanDto Summarize(StorageScanNodeDto root, DateTimeOffset startedAt, DateTimeOffset completedAt)
    {
        var rootItems = root.Children ?? Array.Empty<StorageScanNodeDto>();
        // Categories look only at the root's immediate items. With a root of 500 bytes, system
        // 100, programs 50 and users 200, the rest is 150; if the children add up to more than the
        // root, the rest is clamped to 0.
        var system = Sum(item => SystemNames.Contains(item.Name));
        var programs = Sum(item => ProgramNames.Contains(item.Name));
        var users = Sum(item => string.Equals(item.Name, UsersName, StringComparison.OrdinalIgnoreCase));
        var categories = new StorageCategoriesDto(system, programs, users, Math.Max(0, root.SizeBytes - system - programs - users));

        // Users counts as personal here. Each kept folder holds only its largest subfolders, with
        // their children dropped, so the summary stays two levels deep.
        var topFolders = OrderedDirectories(root)
            .Where(IsPersonal)
            .Take(TopFolders)
            .Select(folder => folder with
            {
                Children = OrderedDirectories(folder).Take(TopSubfolders).Select(sub => sub with { Children = null }).ToArray()
            })
            .ToArray();

        var files = new List<StorageScanNodeDto>();
        // Loose files directly under the root are included, since CollectFiles adds a
        // non-directory item itself.
        foreach (var top in rootItems.Where(IsPersonal))
        {
            CollectFiles(top, files);
        }

        var largestFiles = files.OrderByDescending(file => file.SizeBytes).Take(LargestFiles).ToArray();
        return new StorageLastScanDto(
            root.Path, startedAt, completedAt, root.SizeBytes, root.FileCount,
            topFolders,
            categories, largestFiles);

        long Sum(Func<StorageScanNodeDto, bool> match)
        {
            return rootItems.Where(match).Sum(item => item.SizeBytes);
        }
    }

    internal static IEnumerable<StorageScanNodeDto> OrderedDirectories(StorageScanNodeDto node)
    {
        // A child with its parent's exact path is the own-size pseudo-item and is left out; this
        // path comparison is case-sensitive.
        return (node.Children ?? Array.Empty<StorageScanNodeDto>())
            .Where(child => child.IsDirectory && child.Path != node.Path)
            .OrderByDescending(child => child.SizeBytes);
    }

    private static bool IsPersonal(StorageScanNodeDto item)
    {
        return !SystemNames.Contains(item.Name) && !ProgramNames.Contains(item.Name);
    }

    private static void CollectFiles(StorageScanNodeDto node, List<StorageScanNodeDto> files)
    {
        if (!node.IsDirectory)
        {
            // Entries without a path, or whose name starts with "(", are not listed as files.
            if (node.Path is not null && !node.Name.StartsWith('('))
            {
                files.Add(node with { Children = null });
            }

            return;
        }

        // Matched by name at any depth below a personal root item.
        if (string.Equals(node.Name, "AppData", StringComparison.OrdinalIgnoreCase))
        {
            return; // caches, never personal
        }

        foreach (var child in node.Children ?? Array.Empty<StorageScanNodeDto>())
        {
            if (child.Path != node.Path)
            {
                CollectFiles(child, files); // the own-size pseudo-item repeats its folder's path
            }
        }
    }

    private Dictionary<string, StorageLastScanDto> Load(bool throwOnReadError = false)
    {
        // Case-insensitive keys fold "c:\" and "C:\" into one entry, and a later duplicate in the
        // file replaces an earlier one.
        var scans = new Dictionary<string, StorageLastScanDto>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(_filePath))
            {
                return scans;
            }

            // Entries with an empty root are dropped; parse failures, and read failures unless
            // throwOnReadError is set, leave an empty or partial dictionary instead of throwing.
            foreach (var scan in JsonSerializer.Deserialize<StorageLastScanDto[]>(File.ReadAllText(_filePath), Json) ?? Array.Empty<StorageLastScanDto>())
            {
                if (!string.IsNullOrEmpty(scan.RootPath))
                {
                    scans[scan.RootPath] = scan;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException
            || !throwOnReadError && exception is IOException or UnauthorizedAccessException)
        {
        }

        return scans;
    }
}
