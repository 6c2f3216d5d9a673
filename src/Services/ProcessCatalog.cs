using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MelteNo.Core.Services;

/// <summary>
/// A catalogued process: the image names it runs under, its display name and
/// where its executable is expected to live. The catalog records the expected
/// location; the agents verify it.
/// </summary>
public sealed record CatalogProcess(
    string Id,
    IReadOnlyList<string> Names,
    string Name,
    bool System = false,
    IReadOnlyList<string>? Expect = null,
    string? Protect = null);

/// <summary>The list of processes the agent can name, its services and the bundles it may protect.</summary>
/// <remarks>
/// Compiled into the assembly as a resource rather than read from a file.
/// </remarks>
public sealed class ProcessCatalog
{
    /// <summary>
    /// Throws if two entries, or one entry twice, claim the same image name ignoring case; the
    /// lookup must be unambiguous.
    /// </summary>
    public ProcessCatalog(IEnumerable<CatalogProcess> processes, IEnumerable<string> services)
    {
        Processes = processes.ToArray();

        _byImageName = new Dictionary<string, CatalogProcess>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Processes)
        {
            foreach (var name in process.Names)
            {
                if (!_byImageName.TryAdd(name, process))
                {
                    throw new InvalidOperationException(
                        $"Process catalog names '{name}' twice.");
                }
            }

            // Expected roots are expanded once here. Roots whose variables do not expand still
            // contain '%' and are dropped. Each kept root ends in one backslash, so "C:\Program
            // Files\Foo" matches "C:\Program Files\Foo\a.exe" but not "C:\Program
            // Files\Foobar\a.exe". An entry with no Expect gets an empty array.
            _roots[process.Id] = (process.Expect ?? [])
                .Select(root => Environment.ExpandEnvironmentVariables(root).TrimEnd('\\'))
                .Where(root => !root.Contains('%'))
                .Select(root => root + "\\")
                .ToArray();
        }

        _services = new HashSet<string>(services, StringComparer.OrdinalIgnoreCase);
    }

    public static ProcessCatalog Default => Embedded.Value;

    public IReadOnlyCollection<CatalogProcess> Processes { get; }
    public IReadOnlyCollection<string> Services => _services;

    public CatalogProcess? Find(string imageName)
    {
        if (string.IsNullOrWhiteSpace(imageName))
        {
            return null;
        }

        // Also matched without the executable extension.
        if (_byImageName.TryGetValue(imageName, out var process))
        {
            return process;
        }

        // "svchost.exe" falls back to "svchost"; only ".exe" is stripped, and only after the exact
        // name misses.
        if (imageName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
            _byImageName.TryGetValue(imageName[..^4], out process))
        {
            return process;
        }

        return null;
    }

    /// <summary>What the evidence says about a catalogued process.</summary>
    public CatalogMatch? Match(string imageName, string? path, bool? signed = null, string? signer = null)
    {
        var process = Find(imageName);
        return process is null ? null : new CatalogMatch(process, Verify(process, path, signed, signer));
    }

    /// <summary>
    /// Returns null when there is nothing to judge: no path, or an entry that is neither system nor
    /// has expected roots. False means the evidence contradicts the catalog.
    /// </summary>
    bool? Verify(CatalogProcess entry, string? path, bool? signed, string? signer)
    {
        if (!(entry.System || entry.Expect is { Count: > 0 }) || string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // A trusted Store package overrides both the signature and signer checks below.
        var inPackage = IsInMicrosoftPackage(path!);
        if (!inPackage && signed is false)
        {
            return false;
        }

        // A present signer that is not Microsoft's is not settled by the
        // location alone.
        if (!inPackage && signer is not null && !IsMicrosoftSigner(signer))
        {
            return false;
        }

        // System entries without roots are settled by package or signature alone; an unknown
        // signature yields null, not false.
        if (entry.Expect is not { Count: > 0 })
        {
            return inPackage || signed is true ? true : null;
        }

        // With expected roots, a valid signature is not enough; the path must also start under one
        // of them.
        foreach (var root in _roots[entry.Id])
        {
            if (path!.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a path is inside a Microsoft Store package this machine trusts,
    /// judged by the WindowsApps folder and the package's publisher id.
    /// </summary>
    public static bool IsInMicrosoftPackage(string path)
    {
        // The prefix ends in a backslash, so only paths inside WindowsApps qualify, not a sibling
        // folder sharing its name.
        if (!path.StartsWith(WindowsApps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The package is the first folder below WindowsApps. A file directly in WindowsApps has no
        // package and is rejected.
        var packageEnd = path.IndexOf('\\', WindowsApps.Length);
        if (packageEnd < 0)
        {
            return false;
        }

        var package = path.AsSpan(WindowsApps.Length, packageEnd - WindowsApps.Length);
        foreach (var publisher in MicrosoftPublisherIds)
        {
            // Package folder names end with the publisher id, so the suffix alone identifies the
            // publisher.
            if (package.EndsWith(publisher, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a signer subject names Microsoft.</summary>
    public static bool IsMicrosoftSigner(string? signer)
        => signer is not null && MicrosoftSigners.Contains(signer);

    /// <summary>
    /// Exact subject names, compared ignoring case; a subject that merely contains one of these
    /// does not match.
    /// </summary>
    static readonly HashSet<string> MicrosoftSigners = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft Windows",
        "Microsoft Windows Publisher",
        "Microsoft Corporation",
    };

    static readonly string[] MicrosoftPublisherIds = ["_8wekyb3d8bbwe", "_cw5n1h2txyewy"];

    /// <summary>
    /// Computed once per process from this machine's ProgramFiles.
    /// </summary>
    static readonly string WindowsApps = Path.Combine(
        Environment.ExpandEnvironmentVariables("%ProgramFiles%"), "WindowsApps") + "\\";

    /// <summary>
    /// Requires at least four hex digits after the last underscore at the end, so a short trailing
    /// "_ab" stays.
    /// </summary>
    static readonly Regex UserServiceSuffix = new(@"_[0-9a-f]{4,}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string? ServiceId(string serviceName)
    {
        // Windows appends an instance suffix per user session; strip it so
        // the catalog holds names, not instances.
        var id = UserServiceSuffix.Replace(serviceName, "").ToLowerInvariant();
        // The result is lower case. Services are compared ignoring case anyway, so the returned id
        // is normalised.
        return _services.Contains(id) ? id : null;
    }

    public static string WithoutUserSuffix(string name) => UserServiceSuffix.Replace(name, "");

    public string? ProtectionFor(string processName) => Find(processName)?.Protect;

    /// <summary>
    /// The resource is parsed on first use of Default, and a missing or broken resource throws
    /// then, not at type load.
    /// </summary>
    static readonly Lazy<ProcessCatalog> Embedded = new(LoadEmbedded);

    static ProcessCatalog LoadEmbedded()
    {
        using var json = typeof(ProcessCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The process catalog resource '{ResourceName}' is missing from the build.");
        return Parse(json);
    }

    public static ProcessCatalog Parse(Stream json)
    {
        var file = JsonSerializer.Deserialize<CatalogFile>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("The process catalog is empty.");
        // Missing "processes" or "services" arrays become empty lists. A JSON null document
        // throws.
        return new ProcessCatalog(file.Processes ?? [], file.Services ?? []);
    }

    const string ResourceName = "MelteNo.Core.Catalog.process-catalog.json";

    readonly Dictionary<string, CatalogProcess> _byImageName;
    readonly Dictionary<string, string[]> _roots = new(StringComparer.Ordinal);
    readonly HashSet<string> _services;

    sealed record CatalogFile(
        [property: JsonPropertyName("processes")] IReadOnlyList<CatalogProcess>? Processes,
        [property: JsonPropertyName("services")] IReadOnlyList<string>? Services);
}
