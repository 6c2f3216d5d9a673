namespace MelteNo.Core.Models;

/// <summary>
/// The processes on a computer that held its CPU or its memory over the period, as the report payload's section
/// carries them: one list ranked by CPU and one by memory.
/// </summary>
/// <param name="Slots">The period slots the section counted.</param>
/// <param name="RetentionDays">The number of days the stored process history is kept.</param>
/// <param name="ByCpu">The processes holding the most CPU, the heaviest at the top.</param>
/// <param name="ByMemory">The processes holding the most memory, the heaviest at the top.</param>
public sealed record ReportHogsDto(
    long Slots,
    int RetentionDays,
    IReadOnlyList<ReportHogDto> ByCpu,
    IReadOnlyList<ReportHogDto> ByMemory);
