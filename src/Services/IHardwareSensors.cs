using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>The sensor readings behind the hardware pages.</summary>
public interface IHardwareSensors
{
    HardwareSensorsDto GetSensors();

    CpuSensorsDto GetCpuSensors();
}
