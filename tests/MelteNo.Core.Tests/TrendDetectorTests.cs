using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

/// <summary>Both trends under the defaults of <see cref="TrendDetectionOptions"/>.</summary>
public sealed class TrendDetectorTests
{
    private static readonly DateTimeOffset H0 = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);

    private static long Hour(int h) => H0.AddHours(h).ToUnixTimeSeconds();

    [Fact]
    public void Temp_growing_three_hours_past_its_usual_change_is_a_trend_until_it_stops()
    {
        // A flat day (24 usual changes of zero), then three hours of +500 MB.
        var temp = Enumerable.Range(0, 25).Select(h => new HourPoint("", Hour(h), 1000))
            .Concat([new HourPoint("", Hour(25), 1500), new HourPoint("", Hour(26), 2000), new HourPoint("", Hour(27), 2500)])
            .ToList();
        var detector = new TrendDetector();
        var now = H0.AddHours(28).AddMinutes(5);

        var trend = Assert.Single(detector.Evaluate(now, temp, [], []));
        Assert.Equal((TrendDetector.TempGrowth, AnomalyStatus.Active, AnomalySeverity.High, 0d, 500d),
            (trend.Metric, trend.Status, trend.Severity, trend.ExpectedValue, trend.ActualValue));
        Assert.Equal(H0.AddHours(24), trend.StartedAt);

        temp.Add(new HourPoint("", Hour(28), 2500));
        var ended = Assert.Single(detector.Evaluate(now.AddHours(1), temp, [], []));
        Assert.Equal((trend.Id, AnomalyStatus.Resolved, "returned_to_normal"), (ended.Id, ended.Status, ended.ResolvedReason));
    }

    [Fact]
    public void A_process_climbing_steadily_past_its_usual_high_is_a_leak()
    {
        var now = H0.AddDays(3);
        // Two days at 500 MB, hourly, then six hours climbing 100 MB an hour in five-minute slots.
        var points = Enumerable.Range(0, 48).Select(h => new ProcessPoint(now.AddHours(-54 + h).ToUnixTimeSeconds(), "app", 500))
            .Concat(Enumerable.Range(0, 72).Select(i => new ProcessPoint(now.AddMinutes(-360 + i * 5).ToUnixTimeSeconds(), "app", 500 + i * 100 / 12d)))
            .ToList();

        var leak = Assert.Single(new TrendDetector().Evaluate(now, [], [], points));

        Assert.Equal((TrendDetector.ProcessMemory, "app", AnomalySeverity.Medium, 500d), (leak.Metric, leak.ProcessName, leak.Severity, leak.ExpectedValue));
        Assert.True(leak.ActualValue >= 500 + new TrendDetectionOptions().LeakMarginMb);
        // The same climb from a process that usually sits at 1000 MB is not a leak.
        Assert.Empty(new TrendDetector().Evaluate(now, [], [], points.Select((p, i) => i < 48 ? p with { MemoryMb = 1000 } : p).ToList()));
    }
}
