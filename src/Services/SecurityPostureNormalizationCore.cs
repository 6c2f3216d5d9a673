using MelteNo.Core.Models;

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

/// <summary>
/// Turns the raw readings into the posture the console shows: decodes Security Center's
/// productState, marks Defender, passive and stale registrations, and gives the verdict. Pure, so
/// the rules can be checked over readings handed in.
/// </summary>
internal static class SecurityPostureNormalizationCore
{
    // productState bytes: the middle byte's high nibble is the scanner state (1 = on; 0 off,
    // 2 snoozed, 3 expired), the low byte's high nibble the definitions (0 = up to date).
    private const uint ScannerStateMask = 0xF000;
    private const uint ScannerOn = 0x1000;
    private const uint DefinitionsMask = 0x00F0;

    /// <summary>The Windows posture. <paramref name="fileExists"/> tells a registration whose
    /// product file is gone (an uninstall that left Security Center behind).</summary>
    public static SecurityPostureDto Normalize(
        RawSecurityPosture raw, DateTimeOffset now, Func<string, bool> fileExists)
    {
        var firewall = new FirewallPostureDto(raw.Firewall.Domain, raw.Firewall.Private, raw.Firewall.Public);
        if (!raw.Available)
        {
            return new SecurityPostureDto("SecurityCenter2", false, SecurityVerdicts.Unknown,
                Array.Empty<SecurityProductDto>(), firewall, raw.Error, now);
        }

        var products = raw.AntivirusProducts.Select(p => Product(p, SecurityProductTypes.Antivirus, raw.Defender, fileExists))
            .Concat(raw.AntiSpywareProducts.Select(p => Product(p, SecurityProductTypes.AntiSpyware, raw.Defender, fileExists)))
            .ToList();

        // Only an enabled, active antivirus whose registration is real protects the device.
        var active = products.Where(p => p.Type == SecurityProductTypes.Antivirus &&
            p.Enabled == true && !p.IsPassive && !p.RegistrationStale).ToList();
        var firewallOff = raw.Firewall.Domain == false || raw.Firewall.Private == false || raw.Firewall.Public == false;
        var verdict = active.Count == 0 ? SecurityVerdicts.Unprotected
            : firewallOff || !active.Any(p => p.DefinitionsCurrent == true) ? SecurityVerdicts.Degraded
            : SecurityVerdicts.Protected;

        return new SecurityPostureDto("SecurityCenter2", true, verdict, products, firewall, null, now);
    }

    /// <summary>The macOS posture from the outputs of fdesetup, spctl, csrutil, socketfilterfw and
    /// XProtect's bundle. A check whose output is missing or unrecognised stays null.</summary>
    public static SecurityPostureDto Normalize(MacPostureOutputs outputs, DateTimeOffset now)
    {
        var fileVault = Switch(outputs.FileVault, "FileVault is On", "FileVault is Off");
        var gatekeeper = Switch(outputs.Gatekeeper, "assessments enabled", "assessments disabled");
        var integrity = Switch(outputs.SystemIntegrity, "status: enabled", "status: disabled");
        var firewallOn = Switch(outputs.Firewall, "is enabled", "is disabled");
        var firewall = new FirewallPostureDto(null, null, null) { Enabled = firewallOn };

        var products = outputs.XProtectVersion is null
            ? new List<SecurityProductDto>()
            : new List<SecurityProductDto>
            {
                new("XProtect", SecurityProductTypes.Antivirus, true, null, false, false,
                    SecurityDetectionVisibility.None, outputs.XProtectUpdated),
            };

        var available = fileVault is not null || gatekeeper is not null || integrity is not null ||
            firewallOn is not null || products.Count > 0;
        // Gatekeeper and System Integrity Protection both off leave nothing screening what runs.
        var verdict = !available ? SecurityVerdicts.Unknown
            : gatekeeper == false && integrity == false ? SecurityVerdicts.Unprotected
            : gatekeeper == false || integrity == false || firewallOn == false ? SecurityVerdicts.Degraded
            : products.Count > 0 && gatekeeper == true && integrity == true ? SecurityVerdicts.Protected
            : SecurityVerdicts.Unknown;

        return new SecurityPostureDto("macos", available, verdict, products, firewall,
            available ? null : "No macOS security check could be read.", now)
        {
            DiskEncryption = fileVault,
            AppGating = gatekeeper,
            SystemIntegrity = integrity,
        };
    }

    /// <summary>
    /// Where the console may launch a registered product from: only a local, existing, validly
    /// signed executable; every other case is refused with its reason.
    /// </summary>
    public static SecurityProductLaunchTargetDto LaunchTarget(
        RawSecurityPosture? raw, string? name, Func<string, bool> fileExists,
        Func<string, (bool? Valid, string? Publisher)> readSignature)
    {
        if (string.IsNullOrWhiteSpace(name))
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.InvalidName);
        if (raw is not { Available: true })
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.Unavailable);

        var product = raw.AntivirusProducts.Concat(raw.AntiSpywareProducts)
            .FirstOrDefault(p => string.Equals(p.DisplayName, name, StringComparison.Ordinal));
        if (product is null)
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.NotRegistered);
        // Defender opens through Windows Security, not an executable.
        if (IsDefender(product))
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.Defender);
        if (string.IsNullOrWhiteSpace(product.PathToSignedProductExe))
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.NoPath);

        var path = LocalExe(product.PathToSignedProductExe);
        if (path is null)
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.NotALocalExe);
        if (!fileExists(path))
            return SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.Missing);

        return readSignature(path).Valid switch
        {
            true => new SecurityProductLaunchTargetDto(SecurityProductLaunchStatus.Ok, path),
            false => SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.Unsigned),
            null => SecurityProductLaunchTargetDto.Refused(SecurityProductLaunchStatus.SignatureUnknown),
        };
    }

    private static SecurityProductDto Product(
        RawSecurityProduct product, string type, RawDefenderPosture defender, Func<string, bool> fileExists)
    {
        var isDefender = IsDefender(product);
        var path = isDefender || string.IsNullOrWhiteSpace(product.PathToSignedProductExe)
            ? null : LocalExe(product.PathToSignedProductExe);
        return new SecurityProductDto(
            DisplayName: product.DisplayName,
            Type: type,
            Enabled: (product.ProductState & ScannerStateMask) == ScannerOn,
            DefinitionsCurrent: (product.ProductState & DefinitionsMask) == 0,
            // Defender in passive mode stays registered while another antivirus protects.
            IsPassive: isDefender && defender.AmRunningMode?.Contains("Passive", StringComparison.OrdinalIgnoreCase) == true,
            RegistrationStale: path is not null && !fileExists(path),
            // Only Defender's detections can be read back (MSFT_MpThreatDetection).
            DetectionVisibility: isDefender && defender.Available ? SecurityDetectionVisibility.Full : SecurityDetectionVisibility.None,
            SignatureLastUpdated: isDefender ? defender.SignatureLastUpdated : null,
            IsDefender: isDefender);
    }

    /// <summary>Defender registers with the windowsdefender: scheme instead of a file path.</summary>
    private static bool IsDefender(RawSecurityProduct product) =>
        product.PathToSignedProductExe?.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase) == true ||
        product.DisplayName is "Windows Defender" or "Microsoft Defender Antivirus";

    /// <summary>The expanded path when it names a fully qualified local .exe; null otherwise.</summary>
    private static string? LocalExe(string registered)
    {
        var path = Environment.ExpandEnvironmentVariables(registered.Trim().Trim('"'));
        return Path.IsPathFullyQualified(path) && !path.StartsWith(@"\\", StringComparison.Ordinal) &&
            path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    private static bool? Switch(string? output, string on, string off) =>
        output is null ? null
        : output.Contains(off, StringComparison.OrdinalIgnoreCase) ? false
        : output.Contains(on, StringComparison.OrdinalIgnoreCase) ? true
        : null;
}
