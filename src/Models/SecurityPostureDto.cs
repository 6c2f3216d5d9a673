namespace MelteNo.Core.Models;

/// <summary>
/// Wire DTO for the security posture snapshot: the security products found
/// on the device, the firewall profiles and the collector's verdict.
/// <para>
/// A snapshot can carry <c>Available == false</c> or an empty
/// <see cref="SecurityPostureDto.Products"/> list; the per-product
/// <see cref="SecurityProductDto.Type"/> tells the kind of product.
/// </para>
/// </summary>
public sealed record SecurityProductDto(
    string DisplayName,
    string Type,
    bool? Enabled,
    bool? DefinitionsCurrent,
    bool IsPassive,
    bool RegistrationStale,
    string DetectionVisibility,
    DateTimeOffset? SignatureLastUpdated,
    bool IsDefender = false);

/// <summary>
/// Each profile flag is nullable, so a profile the collector could not read stays null rather than
/// reading as off.
/// </summary>
public sealed record FirewallPostureDto(bool? Domain, bool? Private, bool? Public)
{
    /// <summary>
    /// Enabled is an init-only property outside the positional members, so it is absent from the
    /// constructor and deconstruction and stays null unless set.
    /// </summary>
    public bool? Enabled { get; init; }
}

/// <summary>
/// ContractVersion defaults to 1 when a caller omits it.
/// </summary>
public sealed record SecurityPostureDto(
    string Source,
    bool Available,
    string Verdict,
    IReadOnlyList<SecurityProductDto> Products,
    FirewallPostureDto Firewall,
    string? Message,
    DateTimeOffset CollectedAt,
    int ContractVersion = 1)
{
    /// <summary>
    /// Optional posture attributes, set outside the positional members.
    /// </summary>
    public bool? DiskEncryption { get; init; }
    /// <summary>
    /// Like DiskEncryption, these stay null unless set in an initializer.
    /// </summary>
    public bool? AppGating { get; init; }
    public bool? SystemIntegrity { get; init; }
}
