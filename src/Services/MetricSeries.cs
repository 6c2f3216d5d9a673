namespace MelteNo.Core.Services;

/// <summary>
/// The fixed set of metric series an agent publishes, each carrying its <c>metric</c> name and
/// <c>key</c>. The key is part of a series' identity: a per-disk or per-volume series carries its own
/// device key.
/// </summary>
public readonly record struct MetricSeries(string Metric, string Key, string Unit)
{
    /// <summary>
    /// These names are the published metric identifiers. Renaming one starts a different series
    /// rather than continuing the old one.
    /// </summary>
    public const string CpuUsage = "cpu.usage";
    public const string MemoryUsed = "memory.used";
    public const string NetDownload = "net.download";
    public const string NetUpload = "net.upload";
    public const string NetLatency = "net.latency";
    public const string DiskRead = "disk.read";
    public const string DiskWrite = "disk.write";
    public const string VolumeFree = "volume.free";
    public const string TempSize = "temp.size";
    public const string Monitored = "agent.monitored";

    /// <summary>
    /// Machine-wide series use an empty key, so each of these has one series per agent. Per-device
    /// series get their keys from ReadOf, WriteOf and FreeSpaceOf.
    /// </summary>
    public static MetricSeries Cpu { get; } = new(CpuUsage, string.Empty, "percent");
    public static MetricSeries Memory { get; } = new(MemoryUsed, string.Empty, "percent");
    public static MetricSeries Download { get; } = new(NetDownload, string.Empty, "mbps");
    public static MetricSeries Upload { get; } = new(NetUpload, string.Empty, "mbps");
    public static MetricSeries Latency { get; } = new(NetLatency, string.Empty, "ms");
    public static MetricSeries MonitoredMinute { get; } = new(Monitored, string.Empty, "minutes");

    /// <summary>The read-throughput series for one physical disk, keyed by its stable device identifier.</summary>
    public static MetricSeries ReadOf(string disk) => new(DiskRead, disk, "mbytes_per_second");

    /// <summary>The write-throughput series for one physical disk, keyed by its stable device identifier.</summary>
    public static MetricSeries WriteOf(string disk) => new(DiskWrite, disk, "mbytes_per_second");

    /// <summary>The free-space series for one logical volume, keyed by its drive letter.</summary>
    public static MetricSeries FreeSpaceOf(string volume) => new(VolumeFree, volume, "gigabytes");

    /// <summary>Temporary-folder size; keyed empty.</summary>
    public static MetricSeries Temp { get; } = new(TempSize, string.Empty, "megabytes");
}
