namespace MelteNo.Core.Models;

/// <summary>A running browser family.</summary>
public sealed record RunningBrowserDto(string Id, string Label);
