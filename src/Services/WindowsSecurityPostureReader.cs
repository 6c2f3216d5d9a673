using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace MelteNo.Core.Services;

/// <summary>
/// Reads Windows Security Center and Microsoft Defender state for the
/// <c>security_center</c> collector section.
///
/// <para>Read-only by construction: <c>ManagementObjectSearcher</c> queries
/// and COM property reads only - no WMI <c>InvokeMethod</c> calls, no firewall
/// rule or setting changes.</para>
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsSecurityPostureReader
{
    // HNetCfg.FwProfiles profile type constants.
    private const int FwProfileDomain = 1;
    /// <summary>
    /// Values are bit flags (1, 2, 4), one per profile, passed one at a time to FirewallEnabled.
    /// </summary>
    private const int FwProfilePrivate = 2;
    private const int FwProfilePublic = 4;

    /// <summary>Reads the posture list on the thread pool.</summary>
    public static Task<RawSecurityPosture> ReadAsync(CancellationToken cancellationToken)
        => Task.Run(Read, cancellationToken);

    /// <summary>
    /// Only a failure of the antivirus query marks Security Center unavailable; antispyware,
    /// Defender and firewall reads each degrade on their own and never fail the whole posture.
    /// </summary>
    private static RawSecurityPosture Read()
    {
        List<RawSecurityProduct> antivirus;
        try
        {
            antivirus = ReadProducts("AntiVirusProduct");
        }
        catch (Exception exception)
        {
            // Every field gets an empty or null value here rather than a partial result, so
            // Available false always comes with no product or firewall data.
            return new RawSecurityPosture(
                Available: false,
                AntivirusProducts: Array.Empty<RawSecurityProduct>(),
                AntiSpywareProducts: Array.Empty<RawSecurityProduct>(),
                Defender: new RawDefenderPosture(false, null, null),
                Firewall: new RawFirewallPosture(null, null, null),
                Error: exception.Message);
        }

        var antispyware = TryReadProducts("AntiSpywareProduct");
        var defender = ReadDefender();
        var firewall = ReadFirewall();

        return new RawSecurityPosture(
            Available: true,
            AntivirusProducts: antivirus,
            AntiSpywareProducts: antispyware,
            Defender: defender,
            Firewall: firewall,
            Error: null);
    }

    /// <summary>
    /// Reads a Security Center class, returning an empty list on any failure.
    ///
    /// <para>Used for the optional <c>AntiSpywareProduct</c> class, whose
    /// absence or an error there does not demote the profile.</para>
    /// </summary>
    private static List<RawSecurityProduct> TryReadProducts(string className)
    {
        try
        {
            return ReadProducts(className);
        }
        catch
        {
            return new List<RawSecurityProduct>();
        }
    }

    /// <summary>
    /// Queries a SecurityCenter2 product class. Throws
    /// <see cref="ManagementException"/> when SecurityCenter2 is unavailable
    /// (some Windows Server and stripped-down images).
    /// </summary>
    private static List<RawSecurityProduct> ReadProducts(string className)
    {
        var scope = new ManagementScope(@"\\.\root\SecurityCenter2");
        scope.Connect();

        // className is a fixed internal constant ("AntiVirusProduct" /
        // "AntiSpywareProduct"), never user input.
        var query = new ObjectQuery(
            "SELECT displayName, productState, pathToSignedProductExe FROM " + className);

        using var searcher = new ManagementObjectSearcher(scope, query);
        var products = new List<RawSecurityProduct>();
        foreach (ManagementBaseObject item in searcher.Get())
        {
            // Each WMI object is disposed as soon as its properties are copied, so a long product
            // list holds no native handles past its own iteration.
            using (item)
            {
                // A missing productState becomes 0, so a product with no state reads the same as
                // one reporting a zero bitmask.
                var state = item["productState"];
                products.Add(new RawSecurityProduct(
                    DisplayName: item["displayName"]?.ToString(),
                    ProductState: state is null ? 0u : Convert.ToUInt32(state),
                    PathToSignedProductExe: item["pathToSignedProductExe"]?.ToString()));
            }
        }
        return products;
    }

    /// <summary>
    /// Reads Defender posture from its WMI provider. Any failure degrades to
    /// "not present" - the caller decides whether that is tamper.
    ///
    /// <para>Read-only: only the first returned instance is used. There is
    /// deliberately no <c>Start</c> path.</para>
    /// </summary>
    private static RawDefenderPosture ReadDefender()
    {
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
            scope.Connect();

            var query = new ObjectQuery(
                "SELECT AMRunningMode, AntivirusSignatureLastUpdated FROM MSFT_MpComputerStatus");

            using var searcher = new ManagementObjectSearcher(scope, query);
            // Only the first instance is read; any further instances from the provider are
            // ignored.
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    var mode = item["AMRunningMode"]?.ToString();
                    DateTimeOffset? lastUpdated = null;
                    var raw = item["AntivirusSignatureLastUpdated"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        try
                        {
                            // WMI datetimes carry their UTC offset; the
                            // converter yields local time.
                            lastUpdated = ManagementDateTimeConverter.ToDateTime(raw);
                        }
                        catch
                        {
                            // An unparseable signature timestamp leaves lastUpdated null while
                            // Defender is still reported present with its running mode.
                            lastUpdated = null;
                        }
                    }

                    return new RawDefenderPosture(true, mode, lastUpdated);
                }
            }
        }
        catch
        {
            // Defender WMI provider absent (Server Core, or the security
            // module disabled) - report "not present".
        }

        // Reached both on failure and when the query returns no instances, so an empty result also
        // reports Defender as not present.
        return new RawDefenderPosture(false, null, null);
    }

    /// <summary>
    /// Reads per-profile firewall enablement through the COM firewall-policy
    /// API (<c>HNetCfg.FwPolicy2</c>). Read-only: no rule is created,
    /// modified, or removed.
    ///
    /// <para>Late-bound on purpose: holding a reference to the interface
    /// itself would force COM interop generation into this assembly.</para>
    /// </summary>
    private static RawFirewallPosture ReadFirewall()
    {
        // A null type means the ProgID is not registered on this machine; all three profiles are
        // then reported as unknown.
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if (type is null)
        {
            return new RawFirewallPosture(null, null, null);
        }

        object? firewall = null;
        try
        {
            firewall = Activator.CreateInstance(type);
            if (firewall is null)
            {
                return new RawFirewallPosture(null, null, null);
            }

            return new RawFirewallPosture(
                Domain: ProfileEnabled(type, firewall, FwProfileDomain),
                Private: ProfileEnabled(type, firewall, FwProfilePrivate),
                Public: ProfileEnabled(type, firewall, FwProfilePublic));
        }
        catch
        {
            // Firewall service down or COM access denied - "not present".
            return new RawFirewallPosture(null, null, null);
        }
        finally
        {
            // The COM object is released on every exit path, including the early null-instance
            // return and the catch, so the firewall-policy object is never left referenced.
            if (firewall is not null && Marshal.IsComObject(firewall))
            {
                Marshal.FinalReleaseComObject(firewall);
            }
        }
    }

    /// <summary>
    /// Reads <c>FirewallEnabled(profile)</c> by late binding. Returns null
    /// when the state cannot be determined rather than guessing.
    /// </summary>
    private static bool? ProfileEnabled(Type type, object firewall, int profile)
    {
        try
        {
            // The profile is passed as the indexer argument of the FirewallEnabled property, so
            // each call reads exactly one profile.
            var value = type.InvokeMember(
                "FirewallEnabled",
                System.Reflection.BindingFlags.GetProperty,
                binder: null,
                firewall,
                args: new object[] { profile });

            // Any non-bool result, including null, maps to null so an unexpected COM return is
            // reported as unknown rather than as off.
            return value is bool enabled ? enabled : null;
        }
        catch
        {
            return null;
        }
    }
}
