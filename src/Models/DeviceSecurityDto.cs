namespace MelteNo.Core.Models;

/// <summary>
/// The device's hardware-rooted protections as Windows reports them, codes unchanged: Secure Boot
/// and memory integrity 1 on / 0 off, Controlled Folder Access Defender's mode (0 off, 1 on,
/// 2 audit...). Null means not read; Available false means this system has no such readings.
/// </summary>
public sealed record DeviceSecurityDto(
    bool Available,
    int? SecureBoot,
    int? MemoryIntegrity,
    int? ControlledFolderAccess,
    string? Tpm,
    IReadOnlyList<BitLockerVolumeDto> BitLocker);

/// <summary>Status is the shell's BitLocker protection code (1 on, 2 off, 3 encrypting...).</summary>
public sealed record BitLockerVolumeDto(string MountPoint, int? Status);
