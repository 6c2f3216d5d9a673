namespace MelteNo.Core.Services;

/// <summary>
/// The custom event log a build may name in build-config.json (<c>customEventLogName</c> and
/// <c>customEventLogProvider</c>): a log of its own whose events the health services read beside
/// the System log, marked as a local test source. Neither key set means no custom log.
/// </summary>
public sealed class CustomEventLogOptions
{
    /// <summary>Logs that Windows itself writes; a custom source may not pose as one of them.</summary>
    private static readonly string[] ReservedLogs = ["System", "Application", "Security", "Setup"];

    public static readonly CustomEventLogOptions None = new(string.Empty, string.Empty);

    private CustomEventLogOptions(string logName, string providerName)
    {
        LogName = logName;
        ProviderName = providerName;
    }

    public bool IsConfigured => LogName.Length > 0;

    public string LogName { get; }

    public string ProviderName { get; }

    /// <summary>
    /// Both keys or neither: one without the other, a reserved log, or a name the event log
    /// cannot hold is an <see cref="ArgumentException"/>.
    /// </summary>
    public static CustomEventLogOptions FromBuildConfig(Dictionary<string, string> buildConfig)
    {
        var logName = buildConfig.GetValueOrDefault("customEventLogName")?.Trim() ?? string.Empty;
        var providerName = buildConfig.GetValueOrDefault("customEventLogProvider")?.Trim() ?? string.Empty;
        if (logName.Length == 0 && providerName.Length == 0)
            return None;
        if (logName.Length == 0 || providerName.Length == 0)
            throw new ArgumentException("customEventLogName and customEventLogProvider must be set together.");
        if (ReservedLogs.Contains(logName, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"customEventLogName may not name the Windows '{logName}' log.");
        if (!IsEventLogName(logName) || !IsEventLogName(providerName))
            throw new ArgumentException("customEventLogName and customEventLogProvider may hold only letters, digits, spaces, '-', '_' and '.'.");
        return new CustomEventLogOptions(logName, providerName);
    }

    private static bool IsEventLogName(string name) =>
        name.Length <= 255 && name.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.');
}
