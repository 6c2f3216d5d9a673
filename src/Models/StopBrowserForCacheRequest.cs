namespace MelteNo.Core.Models;

/// <summary>Asks to stop a running browser so its cache can be cleared; BrowserId is a <see cref="RunningBrowserDto.Id"/>.</summary>
public sealed record StopBrowserForCacheRequest(string BrowserId);
