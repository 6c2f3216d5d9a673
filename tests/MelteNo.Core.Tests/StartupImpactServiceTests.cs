using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class StartupImpactServiceTests
{
    private static readonly StartupItemDto Heavy = new("Heavy", "\"C:\\Program Files\\Heavy\\heavy.exe\" --tray", "HKCU\\Run");
    private static readonly StartupItemDto Disky = new("Disky", "C:\\Program Files\\Disk Tool\\disky.exe", "HKLM\\Run");
    private static readonly StartupItemDto Light = new("Light", "C:\\Apps\\light.exe", "HKCU\\Run");
    private static readonly StartupItemDto Late = new("Late", "C:\\Apps\\late.exe", "HKCU\\Run");
    private static readonly StartupItemDto Absent = new("Absent", "C:\\Apps\\absent.exe", "HKCU\\Run");

    /// <summary>Measured at the end of the window: boot was <see cref="StartupImpactService.Window"/> ago.</summary>
    private static StartupImpactService Measured(string path)
    {
        var boot = DateTimeOffset.UtcNow - StartupImpactService.Window;
        var service = new StartupImpactService(
            new ProcessSnapshots([
                new SystemProcessEntry(10, "heavy", 0, TimeSpan.FromMilliseconds(800), boot.AddSeconds(20), 1, 100),
                new SystemProcessEntry(11, "Heavy", 0, TimeSpan.FromMilliseconds(400), boot.AddSeconds(25), 1, 100),
                new SystemProcessEntry(12, "disky", 0, TimeSpan.FromMilliseconds(10), boot.AddSeconds(30), 1, 500 * 1024),
                new SystemProcessEntry(13, "light", 0, TimeSpan.FromMilliseconds(50), boot.AddSeconds(30), 1, 1024),
                new SystemProcessEntry(14, "late", 0, TimeSpan.FromSeconds(5), boot.AddMinutes(10), 1, 0)]),
            () => [Heavy, Disky, Light, Late, Absent],
            path,
            uptime: () => StartupImpactService.Window);
        service.Measure();
        return service;
    }

    [Fact]
    public void Items_launched_at_boot_get_levels_from_cpu_time_and_io()
    {
        using var folder = new TempDir();
        var service = Measured(folder.File("startup-impact.json"));

        var heavy = service.ImpactOf(Heavy)!;
        Assert.Equal(("high", 1200L, 200L), (heavy.Level, heavy.CpuMilliseconds, heavy.IoBytes));
        Assert.Equal("medium", service.ImpactOf(Disky)!.Level);
        Assert.Equal("low", service.ImpactOf(Light)!.Level);
        // A process started after the window is a relaunch, not the startup launch.
        Assert.Null(service.ImpactOf(Late));
        Assert.Null(service.ImpactOf(Absent));
    }

    [Fact]
    public async Task A_later_run_answers_from_the_saved_measurement()
    {
        using var folder = new TempDir();
        var path = folder.File("startup-impact.json");
        var measured = Measured(path).ImpactOf(Heavy);

        // Started well after boot: nothing is measured, so only the file can answer.
        using var later = new StartupImpactService(new ProcessSnapshots(), () => [Heavy], path, uptime: () => TimeSpan.FromHours(5));
        await later.StartAsync(CancellationToken.None);

        Assert.Equal(measured, later.ImpactOf(Heavy));
    }
}
