using MelteNo.Core.Models;
using MelteNo.Core.Services;
using Files = MelteNo.Core.Tests.OptimizationServiceTests.Files;

namespace MelteNo.Core.Tests;

public sealed class MaintenanceSignalsServiceTests
{
    private sealed class Power : IPowerStatusReader
    {
        public int Reads;
        public PowerSourceDto Read() { Reads++; return new PowerSourceDto(true, true, true, 40); }
    }

    private sealed class Crashes(AppCrashReadResult result) : IAppCrashReader
    {
        public AppCrashReadResult Read(DateTimeOffset since) => result;
    }

    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private static readonly string Cache = Path.Combine(Path.GetTempPath(), "cache");
    private static readonly string A = Path.Combine(Cache, "a");

    [Fact]
    public void Signals_gather_power_bin_caches_and_crashes_per_app()
    {
        var files = new Files { RecycleBinInfo = (3, 4096) };
        files.Add(Path.Combine(A, "1"), 100);
        files.Add(Path.Combine(A, "2"), 50);
        files.Add(Path.Combine(Cache, "b", "1"), 7);
        var crashes = new Crashes(new AppCrashReadResult([
            new AppCrashEvent("Editor", false, Now.AddDays(-3)),
            new AppCrashEvent("editor", true, Now.AddHours(-2)),
            new AppCrashEvent("Editor", false, Now.AddHours(-1)),
            new AppCrashEvent("Player", false, Now.AddDays(-2))]));
        var service = new MaintenanceSignalsService(files, new Power(), crashes, () => [A, Path.Combine(Cache, "b"), Path.Combine(Cache, "missing")]);

        var signals = service.Get(fresh: false);

        Assert.Equal(40, signals.Power.BatteryPercent);
        Assert.Equal(new RecycleBinSignalDto(true, 4096, 3), signals.RecycleBin);
        Assert.Equal(new BrowserCacheSignalDto(true, 157, false), signals.BrowserCache);
        Assert.True(signals.Crashes.Available);
        Assert.Equal(MaintenanceSignalsService.CrashWindowDays, signals.Crashes.WindowDays);
        var editor = signals.Crashes.Apps[0];
        Assert.Equal(("Editor", 2, 1, Now.AddHours(-1), 1, 1), (editor.Name, editor.Crashes, editor.Hangs, editor.LastAt, editor.CrashesLastDay, editor.HangsLastDay));
        Assert.Equal("Player", signals.Crashes.Apps[1].Name);
    }

    [Fact]
    public void Signals_are_cached_until_invalidated_or_asked_fresh()
    {
        var power = new Power();
        var service = new MaintenanceSignalsService(new Files(), power, new Crashes(new([])), () => []);

        var first = service.Get(fresh: false);
        Assert.Same(first, service.Get(fresh: false));
        Assert.Equal(1, power.Reads);

        service.Invalidate();
        service.Get(fresh: false);
        service.Get(fresh: true);
        Assert.Equal(3, power.Reads);
    }

    [Fact]
    public void Unreadable_sources_answer_unavailable_or_partial()
    {
        var files = new Files { IsWindows = false };
        files.Add(Path.Combine(A, "1"), 100);
        files.Add(Path.Combine(A, "2"), 50, locked: true);
        var service = new MaintenanceSignalsService(files, new Power(), new Crashes(new([], "log unreadable")), () => [A]);

        var signals = service.Get(fresh: true);

        Assert.False(signals.RecycleBin.Available);
        Assert.Equal(new BrowserCacheSignalDto(true, 100, true), signals.BrowserCache);
        Assert.Equal((false, "log unreadable"), (signals.Crashes.Available, signals.Crashes.Message));
        Assert.False(new MaintenanceSignalsService(files, new Power(), new Crashes(new([])), () => ["/none"]).Get(false).BrowserCache.Available);
    }
}
