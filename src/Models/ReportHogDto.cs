namespace MelteNo.Core.Models;

/// <summary>
/// One process's showing in the period, on its CPU or on its memory, as the report payload's Hogs section
/// carries it.
/// </summary>
/// <param name="Name">The image name of the process, name only.</param>
/// <param name="AverageCpuPercent">The mean CPU percent across the slots the process appeared in.</param>
/// <param name="PeakCpuPercent">The highest single-slot CPU percent.</param>
/// <param name="AverageMemoryMb">The mean memory footprint across the slots the process appeared in, MB.</param>
/// <param name="PeakMemoryMb">The highest single-slot memory footprint, MB.</param>
/// <param name="TopShare">The share of the computer's ranking resource that this process held, in percent.</param>
public sealed record ReportHogDto(
    string Name,
    double AverageCpuPercent,
    double PeakCpuPercent,
    double AverageMemoryMb,
    double PeakMemoryMb,
    double TopShare);
