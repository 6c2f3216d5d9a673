namespace MelteNo.Core.Models;

/// <summary>
/// Result DTO for action execution.
/// </summary>
public sealed record ActionResultDto(
    bool Ok,
    string ActionId,
    string Code,
    string Message,
    string? Details = null,
    bool RequiresElevation = false,
    bool RestartRequired = false,
    int ContractVersion = 2
);
