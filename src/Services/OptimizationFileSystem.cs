namespace MelteNo.Core.Services;

/// <summary>
/// The plain file operations both platforms share; each platform adds its own folders and
/// recycle bin.
/// </summary>
public abstract class OptimizationFileSystem : IOptimizationFileSystem
{
    // Hidden and system files are enumerated too (the default skips them), but reparse points
    // are not, so a junction inside a temp or cache folder never leads the cleanup elsewhere.
    private static EnumerationOptions Options(bool recursive) => new()
    {
        RecurseSubdirectories = recursive,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    public bool IsWindows => OperatingSystem.IsWindows();
    public string TempPath => Path.GetTempPath();
    public string LocalApplicationDataPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string CreateTemporaryFilePath(string prefix, string extension) =>
        Path.Combine(TempPath, $"{prefix}{Guid.NewGuid():N}{extension}");

    public string ReadAllText(string path) => File.ReadAllText(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public IEnumerable<string> EnumerateFiles(string path, bool recursive = false) => Directory.EnumerateFiles(path, "*", Options(recursive));
    public IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path, "*", Options(false));
    public long GetFileLength(string path) => new FileInfo(path).Length;
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
    public void DeleteFile(string path) => File.Delete(path);
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
    public long? GetRecycleBinItemCount() => GetRecycleBinInfo()?.ItemCount;
    public abstract int EmptyRecycleBin();
    public virtual (long ItemCount, long TotalBytes)? GetRecycleBinInfo() => null;
}
