/*
 * Reads the machine's current power source on demand, as one value.
 */
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

public interface IPowerStatusReader
{
    PowerSourceDto Read();
}
