// STAND-IN, not part of the agent: the platform for a build made for a system other than Windows
// and macOS (the Linux development and CI machines), compiled in only there. It registers the
// services AddMacOS registers: the program's own classes wherever they run here as they are, and
// the small stand-ins beside this file for what needs macOS itself.
using MelteNo.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace MelteNo.Core.Services;

internal static class StandInPlatform
{
    public static void Add(IServiceCollection services)
    {
        services.AddSingleton<ISystemProcessList, StandInProcessList>();
        services.AddSingleton<IServiceHostMap>(_ => EmptyServiceHostMap.Instance);
        // The macOS classes below only read files and folders (the user's cloud-storage folders,
        // the temp folder, crash reports), so they run here unchanged.
#pragma warning disable CA1416
        services.AddSingleton(_ => CloudStorageDetector.ForCurrentMacUser());
        services.AddSingleton<IOptimizationFileSystem>(_ => new MacOptimizationFileSystem());
        services.AddSingleton<IAppCrashReader>(_ => new MacAppCrashReader());
#pragma warning restore CA1416
        services.AddSingleton<IHardwareSensors, StandInHardwareSensors>();
        services.AddSingleton<IHardwareProfile, StandInHardwareProfile>();
        services.AddSingleton<IOptimizationRegistry, NoOptimizationRegistry>();
        services.AddSingleton<IPowerStatusReader, StandInPowerStatusReader>();
        services.AddSingleton<IDeviceSecretStore, StandInSecretStore>();
        services.AddSingleton(_ => new ConnectionStatusService(new NetworkInterfaceSources()));
        services.AddSingleton(_ => new DeviceSecurityService(new UnavailableDeviceSecuritySources()));
        services.AddSingleton(_ => new WindowsUpdateStatusService(new UnavailableWindowsUpdateSources()));
        services.AddSingleton(_ => new BatteryHealthService(new UnavailableBatteryHealthSources()));
        services.AddSingleton(_ => new InstalledAppsService(new UnavailableInstalledAppsSources()));
    }
}
