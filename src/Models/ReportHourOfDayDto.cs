namespace MelteNo.Core.Models;

/// <summary>
/// One hour-of-day row in the report payload: the average CPU, memory, and network rate across the whole period
/// at that hour, or <see langword="null"/> where there is none.
/// </summary>
/// <param name="Hour">The hour of the day, from 0 through 23.</param>
/// <param name="CpuAverage">The mean CPU in the hour, or <see langword="null"/>.</param>
/// <param name="MemoryAverage">The mean memory use in percent in the hour, or <see langword="null"/>.</param>
/// <param name="DownloadAverage">The mean download throughput in the hour in kilobits per second, or <see langword="null"/>.</param>
/// <param name="UploadAverage">The mean upload throughput in the hour in kilobits per second, or <see langword="null"/>.</param>
public sealed record ReportHourOfDayDto(
    int Hour,
    double? CpuAverage,
    double? MemoryAverage,
    double? DownloadAverage,
    double? UploadAverage);
