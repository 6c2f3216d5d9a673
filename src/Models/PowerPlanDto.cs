/*
 * Immutable power-plan entry keyed by a string SchemeGuid, with an IsActive flag.
 */
namespace MelteNo.Core.Models;

public sealed record PowerPlanDto(string SchemeGuid, string Name, bool IsActive);
