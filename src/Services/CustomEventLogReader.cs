namespace MelteNo.Core.Services;

/// <summary>
/// The event-log reader of a build that names a custom log: provider reads of the System log and
/// of every other log pass to <paramref name="inner"/>, and reads of the configured log come back
/// marked <see cref="WindowsEventLogReadResult.IsSynthetic"/>, so its events are reported as the
/// local test source rather than as Windows.
/// </summary>
public sealed class CustomEventLogReader(IWindowsEventLogReader inner, CustomEventLogOptions options) : IWindowsEventLogReader
{
    public WindowsEventLogReadResult ReadProviderEvents(string providerName, DateTimeOffset since)
        => inner.ReadProviderEvents(providerName, since);

    /// <summary>
    /// Any log the wrapped reader reaches stays reachable (the WLAN log among them); only the
    /// configured log is marked as the test source.
    /// </summary>
    public WindowsEventLogReadResult ReadProviderEvents(string logName, string providerName, DateTimeOffset since)
    {
        var read = inner.ReadProviderEvents(logName, providerName, since);
        return string.Equals(logName, options.LogName, StringComparison.OrdinalIgnoreCase)
            ? read with { IsSynthetic = true }
            : read;
    }
}
