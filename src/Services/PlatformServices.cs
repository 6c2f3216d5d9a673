using Microsoft.Extensions.DependencyInjection;

namespace MelteNo.Core.Services;

/// <summary>Supplies agent services for the operating system the agent runs on.</summary>
public static class PlatformServices
{
    /// <summary>
    /// Registers exactly one platform's services; any other OS fails at startup rather than leaving
    /// interfaces unregistered.
    /// </summary>
    public static void Add(Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        CustomEventLogOptions customEventLogOptions)
    {
        if (OperatingSystem.IsWindows())
        {
            AddWindows(services, customEventLogOptions);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            AddMacOS(services);
            return;
        }

#if STAND_IN_PLATFORM
        StandInPlatform.Add(services);
#else
        throw new PlatformNotSupportedException("The agent runs on Windows and macOS.");
#endif
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static void AddWindows(Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        CustomEventLogOptions customEventLogOptions)
    {
        services.AddSingleton<ISystemProcessList, WindowsSystemProcessList>();
        // Built by a factory so the map is constructed only when first resolved, not at
        // registration.
        services.AddSingleton<IServiceHostMap>(_ => new WindowsServiceHostMap());
        services.AddSingleton(sp => CloudStorageDetector.ForCurrentUser(
            sp.GetRequiredService<ISystemProcessList>()));
        services.AddSingleton(_ => new HardwareSensorService());
        // Forwards the interface to the concrete singleton so both resolve to one sensor instance.
        services.AddSingleton<IHardwareSensors>(sp => sp.GetRequiredService<HardwareSensorService>());
        services.AddSingleton<IHardwareInventoryAcquisition, WindowsHardwareInventoryAcquisition>();
        services.AddSingleton<WindowsEventLogReader>();
        // Wraps the base reader only when custom event logs are configured; otherwise consumers
        // get the plain reader, still the same singleton.
        services.AddSingleton<IWindowsEventLogReader>(sp =>
        {
            var reader = sp.GetRequiredService<WindowsEventLogReader>();
            return customEventLogOptions.IsConfigured
                ? new CustomEventLogReader(reader, customEventLogOptions)
                : reader;
        });
        services.AddSingleton<CustomDeceptionEventService>();
        services.AddSingleton<CpuHealthEventService>();
        services.AddSingleton<IMemoryHealthReader, WindowsMemoryHealthReader>();
        services.AddSingleton<MemoryHealthService>();
        services.AddSingleton<GpuHealthService>();
        services.AddSingleton<MotherboardHealthService>();
        services.AddSingleton<HardwareInventoryService>();
        // Same instance as HardwareInventoryService, so inventory and profile never diverge.
        services.AddSingleton<IHardwareProfile>(sp => sp.GetRequiredService<HardwareInventoryService>());
        services.AddSingleton<IOptimizationFileSystem, WindowsOptimizationFileSystem>();
        services.AddSingleton<IOptimizationRegistry, WindowsOptimizationRegistry>();
        services.AddSingleton<IPowerStatusReader, WindowsPowerStatusReader>();
        services.AddSingleton<IAppCrashReader, WindowsAppCrashReader>();
        services.AddSingleton(sp => new ConnectionStatusService(
            new WindowsConnectionStatusSources(), sp.GetRequiredService<IWindowsEventLogReader>()));
        // The drive provider comes from the cloud storage detector, so that singleton is created
        // first.
        services.AddSingleton(sp => new DeviceSecurityService(
            new WindowsDeviceSecuritySources(sp.GetRequiredService<CloudStorageDetector>().DriveProvider)));
        services.AddSingleton(_ => new WindowsUpdateStatusService(new WindowsUpdateSources()));
        services.AddSingleton(_ => new BatteryHealthService(new WindowsBatteryHealthSources()));
        services.AddSingleton(_ => new InstalledAppsService(new WindowsInstalledAppsSources()));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    internal static void AddMacOS(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        services.AddSingleton<ISystemProcessList, MacSystemProcessList>();
        // macOS has no service host processes, so a shared empty map stands in for the Windows
        // one.
        services.AddSingleton<IServiceHostMap>(_ => EmptyServiceHostMap.Instance);
        services.AddSingleton(_ => CloudStorageDetector.ForCurrentMacUser());
        services.AddSingleton<IHardwareSensors, MacHardwareSensors>();
        services.AddSingleton<IHardwareProfile>(_ => new MacHardwareProfile());
        services.AddSingleton<IOptimizationFileSystem>(_ => new MacOptimizationFileSystem());
        services.AddSingleton<IOptimizationRegistry, NoOptimizationRegistry>();
        services.AddSingleton<IPowerStatusReader, MacPowerStatusReader>();
        services.AddSingleton<IAppCrashReader>(_ => new MacAppCrashReader());
        services.AddSingleton(_ => new ConnectionStatusService(new NetworkInterfaceSources()));
        services.AddSingleton(_ => new DeviceSecurityService(new UnavailableDeviceSecuritySources()));
        // The Windows-named services are still registered on macOS with unavailable sources, so
        // consumers resolve them on either OS.
        services.AddSingleton(_ => new WindowsUpdateStatusService(new UnavailableWindowsUpdateSources()));
        services.AddSingleton(_ => new BatteryHealthService(new UnavailableBatteryHealthSources()));
        services.AddSingleton(_ => new InstalledAppsService(new UnavailableInstalledAppsSources()));
    }
}
