/*
 * Reads events for the configured custom log and provider through IWindowsEventLogReader, and
 * returns an empty list when IsConfigured is false.
 */
namespace MelteNo.Core.Services;

public sealed class CustomDeceptionEventService(IWindowsEventLogReader eventLog, CustomEventLogOptions options)
{
    private readonly IWindowsEventLogReader _eventLog = eventLog;
    private readonly CustomEventLogOptions _options = options;

    public IReadOnlyList<WindowsEventLogEntry> Read(TimeSpan lookback) => Read(DateTimeOffset.UtcNow - lookback);
    /// <summary>
    /// Only Events is returned and any Error from the reader is dropped, so a failed read looks the
    /// same as an empty history.
    /// </summary>
    public IReadOnlyList<WindowsEventLogEntry> Read(DateTimeOffset since) => _options.IsConfigured
        ? _eventLog.ReadProviderEvents(_options.LogName, _options.ProviderName, since).Events
        : Array.Empty<WindowsEventLogEntry>();
}
