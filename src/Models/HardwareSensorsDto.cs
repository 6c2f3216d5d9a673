/*
 * Immutable records for hardware sensor snapshots: a full snapshot holding CPU clock and load, an
 * optional GPU reading and a storage list, plus a CPU-only snapshot, with nullable values for
 * readings that may be absent.
 */
namespace MelteNo.Core.Models;

public sealed record HardwareSensorsDto(
    bool Available,
    string Message,
    double? CpuClockMhz,
    double? CpuLoadPercent,
    GpuSensorDto? Gpu,
    IReadOnlyList<StorageSensorDto> Storage,
    bool StorageProviderAvailable,
    string StorageProviderMessage,
    DateTimeOffset CollectedAt)
{
    public static HardwareSensorsDto Unavailable(string message)
    {
        // Marks both the snapshot and the storage provider unavailable with the same message,
        // leaves every reading null, uses an empty storage list, and stamps the current UTC time.
        return new HardwareSensorsDto(false, message, null, null, null, Array.Empty<StorageSensorDto>(), false, message, DateTimeOffset.UtcNow);
    }
}

public sealed record CpuSensorsDto(
    bool Available,
    double? CpuClockMhz,
    double? CpuLoadPercent,
    DateTimeOffset CollectedAt);

public sealed record GpuSensorDto(
    string Name,
    double? LoadPercent,
    double? MemoryUsedMb,
    double? MemoryTotalMb);

public sealed record StorageSensorDto(
    string Name,
    string SerialNumber,
    string HealthStatus,
    double? RemainingLifePercent,
    double? UsedPercent);
