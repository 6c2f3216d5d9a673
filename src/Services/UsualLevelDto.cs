namespace MelteNo.Core.Services;

/// <summary>Contract for "what does normal look like?"</summary>
public sealed record UsualLevelDto(double Expected, double Line, string BaselineTier);
