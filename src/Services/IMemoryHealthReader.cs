/*
 * Reads the machine's memory health on request, as one result.
 */
namespace MelteNo.Core.Services;

public interface IMemoryHealthReader
{
    MemoryHealthReadResult ReadMemoryHealth();
}
