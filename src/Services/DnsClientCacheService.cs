using System.Management;
using System.Net;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Names for remote addresses, read from what the Windows DNS client already resolved
/// (MSFT_DNSClientCache), so showing a host name never sends a query of its own. Other systems
/// expose no such cache and get an empty map; so does any failure to read it.
/// </summary>
public sealed class DnsClientCacheService
{
    /// <summary>DNS record types: A and AAAA carry the addresses the map is keyed by.</summary>
    private const int TypeA = 1;
    private const int TypeAaaa = 28;

    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    /// <summary>Address text (as IPAddress.ToString gives it) to the name that was looked up.</summary>
    public Task<IReadOnlyDictionary<string, string>> GetReverseMapAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return Task.FromResult(Empty);
        // WMI blocks; it runs off the request thread.
        return Task.Run(ReadCache, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, string> ReadCache()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var scope = new ManagementScope(@"\\.\root\StandardCimv2");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT Entry, Type, Data FROM MSFT_DNSClientCache"));
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    // Entry is the name that was asked for, not the CNAME target the address
                    // record belongs to, which is the name a person recognises.
                    var type = Convert.ToInt32(item["Type"] ?? 0);
                    if (type is not (TypeA or TypeAaaa)) continue;
                    if (item["Entry"] is not string name || string.IsNullOrWhiteSpace(name)) continue;
                    if (!IPAddress.TryParse(item["Data"] as string, out var address)) continue;
                    // The first name seen for an address is kept.
                    map.TryAdd(address.ToString(), name.TrimEnd('.'));
                }
            }
        }
        catch
        {
            // A missing provider or access failure leaves the names out, not the connections.
        }
        return map;
    }
}
