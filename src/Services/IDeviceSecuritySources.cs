/*
 * Reads security settings as nullable integer codes, a TPM name and a BitLocker status for each
 * mount point, alongside an Available flag.
 */
using System.Collections.Generic;

namespace MelteNo.Core.Services;

public interface IDeviceSecuritySources
{
    bool Available { get; }

    int? ReadSecureBoot();

    int? ReadMemoryIntegrity();

    int? ReadControlledFolderAccess();

    string? ReadTpmName();

    IReadOnlyList<(string MountPoint, int? Status)> ReadBitLocker();
}
