namespace MelteNo.Core.Services;

/// <summary>
/// The custom event log a build may name in build-config.json (<c>customEventLogName</c> and
/// <c>customEventLogProvider</c>): a log of its own whose events the health services read beside
/// the System log, marked as a local test source. Neither key set means no custom log.
/// </summary>
public sealed class CustomEventLogOptions
{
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
    /// Both keys or neither: one without the other is an <see cref="ArgumentException"/>.
    /// </summary>
    public static CustomEventLogOptions FromBuildConfig(Dictionary<string, string> buildConfig)
    {
        var logName = buildConfig.GetValueOrDefault("customEventLogName")?.Trim() ?? string.Empty;
        var providerName = buildConfig.GetValueOrDefault("customEventLogProvider")?.Trim() ?? string.Empty;
        if (logName.Length == 0 && providerName.Length == 0)
            return None;
        if (logName.Length == 0 || providerName.Length == 0)
            throw new ArgumentException("customEventLogName and customEventLogProvider must be set together.");
        return new CustomEventLogOptions(logName, providerName);
    }
}
