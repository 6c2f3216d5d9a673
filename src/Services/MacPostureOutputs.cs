/*
 * Bundles five nullable text readings and one nullable timestamp as a value-equal record.
 */
namespace MelteNo.Core.Services;

public sealed record MacPostureOutputs(
    string? FileVault, string? Gatekeeper, string? SystemIntegrity,
    string? Firewall, string? XProtectVersion, DateTimeOffset? XProtectUpdated);
