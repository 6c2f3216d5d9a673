using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>The machine inventory; <paramref name="fresh"/> skips any cached profile.</summary>
public interface IHardwareProfile
{
    DeviceProfileDto GetProfile(bool fresh = false);
}
