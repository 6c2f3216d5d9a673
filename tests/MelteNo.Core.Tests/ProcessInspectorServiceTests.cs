/*
 * Feeds the inspector two process snapshots in turn and checks how it ranks the top processes
 * across them.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class ProcessInspectorServiceTests
{
    [Fact]
    public async Task Processes_are_ranked_by_cpu_over_the_sample_then_by_memory()
    {
        var started = DateTimeOffset.UtcNow.AddHours(-1);
        SystemProcessEntry Entry(int pid, string name, long mb, double cpuSeconds) =>
            new(pid, name, mb << 20, TimeSpan.FromSeconds(cpuSeconds), started, 1);
        var list = new ProcessSnapshots(
            [Entry(1, "busy", 10, 0), Entry(2, "idle", 500, 3)],
            [Entry(1, "busy", 10, 100), Entry(2, "idle", 500, 3), Entry(3, "new", 900, 1)]);
        var inspector = new ProcessInspectorService(processList: list);

        var (total, top) = await inspector.GetTopProcessesAsync(2, CancellationToken.None);

        Assert.Equal(3, total);
        // busy gained 100 CPU seconds between the reads and idle gained none. new has no earlier
        // read, so its share is null, yet it ranks above idle on its larger memory.
        Assert.Equal([("busy", (double?)100), ("new", null)], top.Select(p => (p.Name, p.CpuPercent)));
        Assert.Equal(10L << 20, top[0].WorkingSetBytes);
    }
}
