/*
 * Immutable record describing one catalog action and the parameters it accepts.
 */
namespace MelteNo.Core.Models;

/// <summary>
/// ContractVersion defaults to 2 when callers omit it.
/// </summary>
public sealed record ActionCatalogItemDto(
    string Id,
    string Label,
    string Description,
    string Category,
    bool RequiresElevation,
    IReadOnlyList<ActionParameterDto> Parameters,
    int ContractVersion = 2);
