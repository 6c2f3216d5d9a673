// Stand-in for the cloud service: its records, kept in memory only. The methods a caller outside
// HTTP uses (organizations, install tokens, revoking, billing) are what the real service's admin
// side and billing would do; tests call them directly.
using System.Security.Cryptography;
using System.Text.Json;

namespace MelteNo.Stubs.CloudService;

public sealed record Organization(string Id, string Name, string Code);

/// <summary>One enrolled device. Read its records through <see cref="CloudState"/>.</summary>
public sealed class Device
{
    internal Device(string fingerprint, string? account, Organization? organization) =>
        (Fingerprint, Account, Organization) = (fingerprint, account, organization);

    public string Id { get; } = Guid.NewGuid().ToString();
    public string Fingerprint { get; }
    public string Secret { get; internal set; } = NewSecret();
    public string? Account { get; internal set; }
    public Organization? Organization { get; }
    public bool Revoked { get; internal set; }
    public bool Paid { get; internal set; }
    public DateTimeOffset? LastSeen { get; internal set; }
    internal DateTimeOffset? LastFeedbackAt { get; set; }
    internal List<JsonElement> CheckIns { get; } = [];
    internal List<JsonElement> Feedback { get; } = [];

    internal static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

public sealed class CloudState
{
    /// <summary>A device may send one piece of feedback in this long; a repeat is throttled.</summary>
    public static readonly TimeSpan FeedbackInterval = TimeSpan.FromSeconds(60);

    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _devices = [];
    private readonly Dictionary<string, Organization> _organizationsByCode = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Organization> _installTokens = [];

    internal object Gate => _gate;

    public Organization CreateOrganization(string name)
    {
        var organization = new Organization(Guid.NewGuid().ToString(), name, Convert.ToHexString(RandomNumberGenerator.GetBytes(4)));
        lock (_gate) _organizationsByCode[organization.Code] = organization;
        return organization;
    }

    /// <summary>A one-time token that enrolls a device into the organization.</summary>
    public string IssueInstallToken(Organization organization)
    {
        var token = Device.NewSecret();
        lock (_gate) _installTokens[token] = organization;
        return token;
    }

    public Device? Find(string deviceId)
    {
        lock (_gate) return _devices.GetValueOrDefault(deviceId);
    }

    public void Revoke(string deviceId)
    {
        lock (_gate) _devices[deviceId].Revoked = true;
    }

    /// <summary>Billing: a device is unpaid until this is called. No route or setting calls it.</summary>
    public void SetPaid(string deviceId)
    {
        lock (_gate) _devices[deviceId].Paid = true;
    }

    public IReadOnlyList<JsonElement> CheckIns(string deviceId)
    {
        lock (_gate) return [.. _devices[deviceId].CheckIns];
    }

    public IReadOnlyList<JsonElement> Feedback(string deviceId)
    {
        lock (_gate) return [.. _devices[deviceId].Feedback];
    }

    internal Organization? OrganizationByCode(string code)
    {
        lock (_gate) return _organizationsByCode.GetValueOrDefault(code);
    }

    /// <summary>Install tokens are spent by their first use.</summary>
    internal Organization? SpendInstallToken(string token)
    {
        lock (_gate) return _installTokens.Remove(token, out var organization) ? organization : null;
    }

    /// <summary>
    /// The same machine enrolled again by the same owner keeps its device id and gets a new
    /// secret; a revoked device is never brought back.
    /// </summary>
    internal (Device Device, bool Created) Enroll(string fingerprint, string? account, Organization? organization)
    {
        lock (_gate)
        {
            var existing = _devices.Values.FirstOrDefault(d => !d.Revoked && d.Fingerprint == fingerprint
                && d.Account == account && d.Organization == organization);
            if (existing is not null)
            {
                existing.Secret = Device.NewSecret();
                return (existing, false);
            }
            var device = new Device(fingerprint, account, organization);
            _devices[device.Id] = device;
            return (device, true);
        }
    }
}
