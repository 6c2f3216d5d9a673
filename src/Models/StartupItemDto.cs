/*
 * Immutable startup entry; Enabled defaults to true and Impact to null when omitted.
 */
namespace MelteNo.Core.Models;

public sealed record StartupItemDto(string Name, string Command, string Source, bool Enabled = true, StartupImpactDto? Impact = null);
