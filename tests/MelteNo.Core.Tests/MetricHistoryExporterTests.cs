using System.Text.Json;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class MetricHistoryExporterTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void The_history_is_written_out_as_one_json_file_and_a_missing_one_is_refused()
    {
        var history = _dir.File("metrics.db");
        var end = new DateTimeOffset(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal(MetricHistoryExporter.ExitNoInput, MetricHistoryExporter.Run(_dir.File("out.json"), history, TextWriter.Null));
        Assert.Equal(HistorySeeder.ExitOk, HistorySeeder.Run(_dir.Profile(1), false, history, TextWriter.Null, end, TimeZoneInfo.Utc));

        Assert.Equal(MetricHistoryExporter.ExitOk, MetricHistoryExporter.Run(_dir.Path, history, TextWriter.Null, end));

        using var json = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(_dir.Path, "metrics-export-*.json").Single()));
        Assert.Equal(MetricHistoryExporter.Format, json.RootElement.GetProperty("format").GetString());
        var cpu = json.RootElement.GetProperty("series").EnumerateArray().Single(s => s.GetProperty("metric").GetString() == "cpu.usage");
        Assert.Equal(1440, cpu.GetProperty("minutes").GetArrayLength());
        Assert.Equal(24, cpu.GetProperty("hours").GetArrayLength());
    }
}
