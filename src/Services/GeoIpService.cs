using System.Net;
using MaxMind.Db;

namespace MelteNo.Core.Services;

/// <summary>The country of an address, or nothing when the database holds no record of it.</summary>
/// <param name="Country">An ISO country code such as "KE", or nothing for private,
/// anycast and unallocated addresses.</param>
/// <param name="Asn">The number of the network the address belongs to, if known.</param>
/// <param name="AsnOrganization">The name of that network, if known.</param>
public readonly record struct GeoResult(string? Country, long? Asn, string? AsnOrganization)
{
    /// <summary>An answer for an address the database holds no record of.</summary>
    public static readonly GeoResult Empty = new(null, null, null);
}

/// <summary>
/// Answers "which country does this address belong to" from bundled databases.
///
/// The databases are DB-IP Lite, point-in-time snapshots shipped with the agent
/// under geoip/. They serve two roles: the honeypot's attacker map, and review
/// context for the on-device verdict — a new source in a country the traffic is
/// never legitimately from reads differently to one that is.
///
/// Each file is loaded into memory once when it is opened, so there is nothing to
/// rebuild or reload and the opened reader is safe to share across threads.
/// </summary>
public sealed class GeoIpService : IGeoIpLookup, IDisposable
{
    /// <summary>Directory under the agent's working directory the databases sit in.</summary>
    public const string FolderName = "geoip";

    /// <summary>Country database file name — the filename is part of DB-IP's release identity.</summary>
    public const string CountryDatabaseName = "dbip-country-lite.mmdb";

    /// <summary>ASN database file name.</summary>
    public const string AsnDatabaseName = "dbip-asn-lite.mmdb";

    /// <summary>
    /// Each reader stays null when its file is absent or unreadable, and every lookup checks for
    /// that before use.
    /// </summary>
    private readonly Reader? _country;
    private readonly Reader? _asn;

    /// <summary>Looks in the geoip folder beside the running agent.</summary>
    public GeoIpService() : this(Path.Combine(AppContext.BaseDirectory, FolderName)) { }

    /// <param name="databaseDirectory">Folder holding both .mmdb files. One file missing or
    /// unreadable still leaves the other in service.</param>
    public GeoIpService(string databaseDirectory)
    {
        _country = TryOpen(Path.Combine(databaseDirectory, CountryDatabaseName));
        _asn     = TryOpen(Path.Combine(databaseDirectory, AsnDatabaseName));
    }

    /// <summary>True when at least one database opened.</summary>
    public bool Available => _country is not null || _asn is not null;

    /// <summary>
    /// Returns null rather than throwing, so one bad file never stops the constructor or the other
    /// database.
    /// </summary>
    private static Reader? TryOpen(string path)
    {
        if (!File.Exists(path)) return null;
        // Memory mode reads the whole file into memory here, so lookups never touch the disk
        // afterwards.
        try { return new Reader(path, FileAccessMode.Memory); }
        catch (Exception ex)
        {
            // A missing or broken database is not an error the agent cannot survive:
            // without it the feed simply has no country to report.
            Console.Error.WriteLine($"geoip database could not be read ({path}): {ex.Message}");
            return null;
        }
    }

    /// <summary>Resolve one address. Never throws — a database that cannot answer
    /// just leaves that part of the result empty.</summary>
    public GeoResult Lookup(IPAddress address)
    {
        // With neither database open, skip both lookups and give the shared empty answer.
        if (_country is null && _asn is null) return GeoResult.Empty;

        var country = LookupCountry(address);
        var (asn, org) = LookupAsn(address);
        return new GeoResult(country, asn, org);
    }

    private string? LookupCountry(IPAddress address)
    {
        if (_country is null) return null;
        try
        {
            // Find gives null when no network in the database covers the address.
            var record = _country.Find<Dictionary<string, object?>>(address);
            if (record is null) return null;

            // {"country": {"iso_code": "KE", ...}, ...}. A record with no country
            // field — anycast, private, reserved — is an answer too: "none".
            if (record.TryGetValue("country", out var block)
                && block is Dictionary<string, object?> country
                && country.TryGetValue("iso_code", out var code))
            {
                // A non-string code yields null rather than throwing.
                return code as string;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Both parts come from the same record, so when either lookup fails they are null together.
    /// </summary>
    private (long? Asn, string? Org) LookupAsn(IPAddress address)
    {
        if (_asn is null) return (null, null);
        try
        {
            var record = _asn.Find<Dictionary<string, object?>>(address);
            if (record is null) return (null, null);

            // A missing key leaves the out value null, which the conversion below turns into a
            // null number.
            record.TryGetValue("autonomous_system_number", out var number);
            record.TryGetValue("autonomous_system_organization", out var org);

            // The database hands back boxed integers whose concrete type varies
            // by record. Convert rather than cast, so a change of width does not
            // throw — which is what the enclosing try would swallow anyway.
            long? asn = number is null ? null : Convert.ToInt64(number);
            return (asn, org as string);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Either reader may be null when its file never opened.
    /// </summary>
    public void Dispose()
    {
        _country?.Dispose();
        _asn?.Dispose();
    }
}
