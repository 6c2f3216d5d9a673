namespace MelteNo.Core.Models;

/// <summary>
/// One resolution-sized bucket of a period series in the report payload: the start of the span the row covers and
/// the average CPU, memory, and network rate across it, or <see langword="null"/> where there is none.
/// </summary>
/// <param name="Start">The start of the bucket.</param>
/// <param name="CpuAverage">The mean CPU over the bucket, or <see langword="null"/>.</param>
/// <param name="MemoryAverage">The mean memory use in percent over the bucket, or <see langword="null"/> when there is no reading.</param>
/// <param name="DownloadAverage">The mean download throughput over the bucket in kilobits per second, or <see langword="null"/>.</param>
/// <param name="UploadAverage">The mean upload throughput over the bucket in kilobits per second, or <see langword="null"/>.</param>
public sealed record ReportBucketDto(
    DateTimeOffset Start,
    double? CpuAverage,
    double? MemoryAverage,
    double? DownloadAverage,
    double? UploadAverage);
