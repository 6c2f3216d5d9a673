namespace MelteNo.Core.Services;

/// <summary>Every platform except Windows: none of these protections can be read.</summary>
public sealed class UnavailableDeviceSecuritySources : IDeviceSecuritySources
{
    public bool Available => false;

    public int? ReadSecureBoot() => null;

    public int? ReadMemoryIntegrity() => null;

    public int? ReadControlledFolderAccess() => null;

    public string? ReadTpmName() => null;

    public IReadOnlyList<(string MountPoint, int? Status)> ReadBitLocker() => [];
}
