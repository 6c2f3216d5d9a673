/*
 * Drives IssueMonitorService with delegates for system info, Defender status, threats and a size
 * reading, plus a test clock. Each pass's transitions go both to a NotificationCenter and to a
 * list. The tests trace issues being raised, kept and ended, recurrence within 30 minutes, the
 * startup flag, a single notification and its acknowledgement, and failed reads that keep the
 * previous reading.
 */
using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class IssueMonitorServiceTests
{
    private const ulong GiB = 1024UL * 1024 * 1024;
    private static readonly DateTimeOffset T0 = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);

    private static BasicSystemInfoDto System(ulong available) =>
        new("core", "m", "u", "os", "X64", "X64", "cpu", 8, 16 * GiB, available, [], 100, "rt", T0, 1);

    private static DefenderStatusDto Defender(bool realTime) =>
        new("defender", true, realTime, null, null, null, null, null, null, null, null, "", T0);

    private static ThreatDetectionReportDto NoThreats() => new("defender", true, 0, 0, [], "", T0);

    [Fact]
    public async Task Transitions_raise_keep_and_end_issues_and_only_a_new_critical_one_notifies_until_acknowledged()
    {
        var clock = new TestClock(T0);
        // Pass changes this captured value, so each evaluation sees the latest free memory.
        var available = GiB; // 15/16 used: memory-critical
        var monitor = new IssueMonitorService(() => System(available), PerformanceSampleDto.Empty,
            _ => Task.FromResult(Defender(true)), _ => Task.FromResult(NoThreats()), () => 0, clock);
        var center = new NotificationCenter(clock);
        var seen = new List<IssueTransition>();
        monitor.Transitions += center.OnIssues;
        monitor.Transitions += seen.AddRange;

        // Sets free memory and the clock, then runs one evaluation with a 15-minute argument.
        async Task Pass(ulong free, int minutes)
        {
            available = free;
            clock.Now = T0.AddMinutes(minutes);
            await monitor.EvaluateAsync(TimeSpan.FromMinutes(15), CancellationToken.None);
        }

        await Pass(GiB, 0);                        // raised, but already true at startup
        await Pass(GiB, 1);                        // kept: nothing said
        Assert.Equal(T0, Assert.Single(await monitor.GetIssuesAsync(CancellationToken.None, cached: true)).Since);
        await Pass(8 * GiB, 2);                    // ended
        await Pass(GiB, 3);                        // back within 30 minutes: the same occurrence
        await Pass(8 * GiB, 4);
        await Pass(GiB, 40);                       // a new occurrence

        // The minute-1 pass adds nothing. Minute 3, within 30 minutes of the end at minute 2, is a
        // recurrence of the same occurrence. Minute 40 begins a new occurrence.
        Assert.Equal(
            [(true, true, false), (false, false, false), (true, false, true), (false, false, false), (true, false, false)],
            seen.Select(t => (t.Began, t.PresentAtStartup, t.Recurrence)));
        // The open issue dates from minute 40.
        Assert.Equal(T0, (await monitor.GetIssuesAsync(CancellationToken.None, cached: true)).Single().Since.AddMinutes(-40));
        // The startup issue and the recurrence do not notify, so the only pending note is the new
        // occurrence at minute 40.
        var note = Assert.Single(center.GetPending());
        Assert.Equal(("issue", "memoryCritical", "critical"), (note.Source, note.Kind, note.Severity));
        // The unknown id is ignored, and acknowledging the real one empties the pending list.
        center.Acknowledge(["unknown", note.Id]);
        Assert.Empty(center.GetPending());
    }

    [Fact]
    public async Task A_failed_read_keeps_the_previous_reading_and_its_issues()
    {
        var clock = new TestClock(T0);
        var fail = false;
        // The same flag makes both the Defender reader and the size reader throw.
        var monitor = new IssueMonitorService(() => System(8 * GiB), PerformanceSampleDto.Empty,
            _ => fail ? throw new InvalidOperationException("wmi") : Task.FromResult(Defender(false)),
            _ => Task.FromResult(NoThreats()),
            () => fail ? throw new IOException("walk") : 3L * (long)GiB, clock);
        var seen = new List<IssueTransition>();
        monitor.Transitions += seen.AddRange;

        await monitor.EvaluateAsync(TimeSpan.Zero, CancellationToken.None);
        fail = true;
        clock.Now = T0.AddHours(2); // both readings are due again
        await monitor.EvaluateAsync(TimeSpan.Zero, CancellationToken.None);

        Assert.Equal(2, seen.Count); // the two raised on the first pass, nothing ended on the second
        // The failed second pass leaves both issues open with their earlier readings.
        Assert.Equal(["defender-rtp-off", "temp-large"],
            (await monitor.GetIssuesAsync(CancellationToken.None, cached: true)).Select(i => i.Issue.Id).Order());
    }
}
