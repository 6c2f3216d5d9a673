namespace MelteNo.Core.Services;

/// <summary>
/// ProductState is kept as the raw unsigned value read from the system; nothing here decodes it
/// into enabled or up-to-date flags.
/// </summary>
public sealed record RawSecurityProduct(
    string DisplayName,
    uint ProductState,
    string? PathToSignedProductExe);

public sealed record RawDefenderPosture(
    bool Available,
    string? AmRunningMode,
    DateTimeOffset? SignatureLastUpdated);

/// <summary>
/// Each profile is null when its state could not be read, distinct from false meaning the firewall
/// is off.
/// </summary>
public sealed record RawFirewallPosture(
    bool? Domain,
    bool? Private,
    bool? Public);

public sealed record RawSecurityPosture(
    bool Available,
    IReadOnlyList<RawSecurityProduct> AntivirusProducts,
    IReadOnlyList<RawSecurityProduct> AntiSpywareProducts,
    RawDefenderPosture Defender,
    RawFirewallPosture Firewall,
    string? Error);
