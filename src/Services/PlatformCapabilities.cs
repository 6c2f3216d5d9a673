namespace MelteNo.Core.Services;

/// <summary>
/// Advertised capability strings for /capabilities. These name platform features, NOT
/// management-key scopes: any behavior gated on a scope must keep enforcing it.
/// </summary>
public static class PlatformCapabilities
{
    /// <summary>
    /// These values go out over the wire, so renaming one breaks any client matching on the old
    /// string.
    /// </summary>
    public const string Defender = "defender";
    public const string ThreatDetections = "threat_detections";
    public const string FirewallProfiles = "firewall_profiles";
    public const string WindowsSecurity = "windows_security";
    public const string SecurityProducts = "security_products";
    public const string PowerPlans = "power_plans";
    public const string Winget = "winget";
    public const string EndTaskElevated = "end_task_elevated";
    public const string Dictation = "dictation";

    /// <summary>Stable platform marker ("windows" or "macos").</summary>
    public static string Platform { get; } = OperatingSystem.IsMacOS() ? "macos" : "windows";

    /// <summary>
    /// Evaluated once at type load. Non-Windows hosts advertise no capabilities, while Platform
    /// still reports macOS.
    /// </summary>
    public static IReadOnlyList<string> Current { get; } = OperatingSystem.IsWindows()
        ? new[] { Defender, ThreatDetections, FirewallProfiles, WindowsSecurity, SecurityProducts, PowerPlans, Winget, EndTaskElevated, Dictation }
        : Array.Empty<string>();
}
