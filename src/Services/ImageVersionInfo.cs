using System.Collections.Concurrent;
using System.Diagnostics;

namespace MelteNo.Core.Services;

/// <summary>
/// Version-resource strings for an executable image: file description,
/// company and product name.
/// </summary>
/// <remarks>
/// GetVersionInfo only reads the resource section, but Windows opens the file
/// to do it, and a sampling tick runs this once per distinct process. The
/// strings are treated as fixed for a given path, so the answer is cached per
/// path.
/// </remarks>
public static class ImageVersionInfo
{
    /// <summary>
    /// Keys are compared case-insensitively, matching Windows paths. Entries are never removed, so
    /// the cache grows with the number of distinct paths seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string? FileDescription, string? Company, string? Product)> Cache
        = new(StringComparer.OrdinalIgnoreCase);

    public static (string? FileDescription, string? Company, string? Product) Read(string? path)
    {
        // Null, empty and whitespace paths are never cached and give all three fields as null.
        if (string.IsNullOrWhiteSpace(path))
        {
            return (null, null, null);
        }

        // Under contention the factory may run more than once for a path, but only one result is
        // stored.
        return Cache.GetOrAdd(path, p =>
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(p);
                return (Clean(info.FileDescription), Clean(info.CompanyName), Clean(info.ProductName));
            }
            catch
            {
                // Failures are cached too, so an unreadable image is not reopened on every tick.
                return (null, null, null);
            }
        });
    }

    // The version resource pads with spaces and the answer must be the same
    // whether or not the image has one - an empty resource and an absent one
    // are the same fact about it.
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
