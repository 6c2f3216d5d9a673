/*
 * Immutable description of one action parameter, whose Type is a plain string.
 */
namespace MelteNo.Core.Models;

public sealed record ActionParameterDto(string Name, string Type, bool Required, string Description);
