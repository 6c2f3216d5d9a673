/*
 * Checks whether any of the listed keys exists or any listed process is running.
 */
using System.Collections.Generic;

namespace MelteNo.Core.Services;

public interface ICloudClientSignals
{
    bool AnyKeyExists(IReadOnlyList<string> keys);
    bool AnyProcessRunning(IReadOnlyList<string> processNames);
}
