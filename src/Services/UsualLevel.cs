namespace MelteNo.Core.Services;

/// <summary>
/// "Usual" for one value: the expected level, the line that marks it as unusual, and the
/// baseline tier it was taken from.
/// </summary>
public sealed record UsualLevel(double Expected, double Line, BaselineTier Tier);
