using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>Where the hardware inventory reads its facts: the system info, the sensors, WMI queries and adapter counters.</summary>
public interface IHardwareInventoryAcquisition
{
    BasicSystemInfoDto GetBasicInfo();

    HardwareSensorsDto GetSensors();

    HardwareInventoryQueryResult Query(string wql);

    NetworkPacketStatisticsReadResult ReadNetworkPacketStatistics(string? adapterGuid);
}
