namespace MelteNo.Core.Models;

/// <summary>
/// A count at the start and at the end of the period, as the report payload's changed section carries it.
/// </summary>
/// <param name="First">The reading at the start of the period, in the unit the section names.</param>
/// <param name="Last">The reading at the end of the period, in that same unit.</param>
/// <param name="Change">The last less the first, negative where the count fell.</param>
/// <param name="Unit">The words that name the count, like <c>open findings</c> or <c>active monitors</c>.</param>
public sealed record ReportChangeDto(
    double First,
    double Last,
    double Change,
    string Unit);
