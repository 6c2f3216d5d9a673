namespace MelteNo.Core.Models;

/// <summary>
/// The free space on one drive at the start and at the end of the period in the report payload, and the change
/// between the two, negative where the drive filled.
/// </summary>
/// <param name="Volume">The drive letter, like <c>C:</c>.</param>
/// <param name="FirstFreeGb">The free space at the first reading, in gigabytes.</param>
/// <param name="LastFreeGb">The free space at the last reading, in gigabytes.</param>
/// <param name="ChangeGb">The last less the first: negative where the drive filled.</param>
public sealed record ReportVolumeDto(
    string Volume,
    double FirstFreeGb,
    double LastFreeGb,
    double ChangeGb);
