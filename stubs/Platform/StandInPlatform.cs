// STAND-IN, not part of the agent: the platform for a build made for a system other than Windows
// and macOS (the Linux development and CI machines), compiled in only there. It registers the
// services AddMacOS registers: the program's own classes wherever they run here as they are, and
// the small stand-ins beside this file for what needs macOS itself.
using Microsoft.Extensions.DependencyInjection;

namespace MelteNo.Core.Services;

internal static class StandInPlatform
{
    public static void Add(IServiceCollection services)
    {
        // The macOS classes that stay only read files and folders (the user's cloud-storage
        // folders, the temp folder, crash reports), so they run here unchanged.
#pragma warning disable CA1416
        PlatformServices.AddMacOS(services);
#pragma warning restore CA1416
        // Registered after macOS's own, so each of these is the one resolved.
        services.AddSingleton<ISystemProcessList, StandInProcessList>();
        services.AddSingleton<IHardwareSensors, StandInHardwareSensors>();
        services.AddSingleton<IHardwareProfile, StandInHardwareProfile>();
        services.AddSingleton<IPowerStatusReader, StandInPowerStatusReader>();
        services.AddSingleton<IDeviceSecretStore, StandInSecretStore>();
    }
}
