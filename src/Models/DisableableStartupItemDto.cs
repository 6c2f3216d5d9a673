/*
 * Immutable name-and-command pair for a startup item that can be disabled.
 */
namespace MelteNo.Core.Models;

public sealed record DisableableStartupItemDto(string Name, string Command);
