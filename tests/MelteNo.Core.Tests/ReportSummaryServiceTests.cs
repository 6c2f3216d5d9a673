using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class ReportSummaryServiceTests : IDisposable
{
    private static readonly DateTimeOffset End = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void A_seeded_week_reads_back_as_a_day_and_as_a_week()
    {
        var history = _dir.File("metrics.db");
        // Seeds the profile for the week ending at End. Reading in UTC makes buckets fall on whole
        // UTC hours and days.
        Assert.Equal(HistorySeeder.ExitOk, HistorySeeder.Run(_dir.Profile(), false, history, TextWriter.Null, End, TimeZoneInfo.Utc));
        using var store = new MetricHistoryStore(history);
        var reports = new ReportSummaryService(store, new TestClock(End), TimeZoneInfo.Utc);

        var day = reports.Get(ReportSummaryService.Day);
        Assert.True(day.HistoryAvailable);
        // A fully seeded day is 1440 of 1440 minutes, and the week below is 7 × 1440 = 10080.
        Assert.Equal((1440L, 1440L), (day.Coverage.MonitoredMinutes, day.Coverage.PeriodMinutes));
        Assert.Equal((30d, 50d, 40d), (day.Cpu.Average, day.Cpu.Peak, day.Memory.Average));
        Assert.Equal(24, day.Buckets.Count);
        Assert.Equal(50d, day.Buckets.Single(b => b.Start.Hour == 10).CpuAverage);
        // Hour-of-day averages come only with the week report.
        Assert.Empty(day.HourOfDay);
        // The profile has no download data, so the field is null rather than zero.
        Assert.Null(day.Download);

        var week = reports.Get(ReportSummaryService.Week);
        Assert.Equal((10080L, 10080L), (week.Coverage.MonitoredMinutes, week.Coverage.PeriodMinutes));
        Assert.Equal(7, week.Buckets.Count);
        Assert.Equal(30d, week.Buckets[0].CpuAverage);
        Assert.Equal((50d, 20d), (week.HourOfDay[10].CpuAverage, week.HourOfDay[3].CpuAverage));
        Assert.Equal(0L, week.Hogs.Slots);
    }

    [Fact]
    public void A_history_that_cannot_be_opened_gives_an_empty_report_with_the_reason()
    {
        // A file named blocker stands where the store needs a folder, so metrics.db cannot be
        // created. The report comes back empty with the reason instead of throwing.
        System.IO.File.WriteAllText(_dir.File("blocker"), "");
        using var store = new MetricHistoryStore(Path.Combine(_dir.File("blocker"), "metrics.db"));

        var report = new ReportSummaryService(store, new TestClock(End)).Get(ReportSummaryService.Day);

        Assert.False(report.HistoryAvailable);
        Assert.Contains("could not be created", report.Message);
        Assert.Empty(report.Buckets);
    }
}
