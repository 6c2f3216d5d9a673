using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>Secure Boot, memory integrity, Controlled Folder Access, the TPM and BitLocker, read
/// through the platform's sources.</summary>
public sealed class DeviceSecurityService(IDeviceSecuritySources sources)
{
    public DeviceSecurityDto Get()
    {
        // A system without the readings is not asked for them.
        if (!sources.Available)
        {
            return new DeviceSecurityDto(false, null, null, null, null, Array.Empty<BitLockerVolumeDto>());
        }

        return new DeviceSecurityDto(
            true,
            sources.ReadSecureBoot(),
            sources.ReadMemoryIntegrity(),
            sources.ReadControlledFolderAccess(),
            sources.ReadTpmName(),
            sources.ReadBitLocker().Select(v => new BitLockerVolumeDto(v.MountPoint, v.Status)).ToList());
    }
}
