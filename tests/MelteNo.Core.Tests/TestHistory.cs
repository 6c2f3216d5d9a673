namespace MelteNo.Core.Tests;

/// <summary>A temporary folder for a test's history files, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("melteno-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// A profile of <paramref name="days"/> days: CPU at 20%, 50% from 09:00 to 17:00 every day,
    /// memory flat at 40%, no noise.
    /// </summary>
    public string Profile(double days = 7, string anomalies = "[]")
    {
        var path = File("profile.json");
        System.IO.File.WriteAllText(path, $$"""
            { "name": "office", "days": {{days}}, "seed": 1, "offHours": [],
              "series": [
                { "metric": "cpu.usage", "key": "", "unit": "percent", "level": 20, "workHoursAdd": 30, "weekendFactor": 1 },
                { "metric": "memory.used", "key": "", "unit": "percent", "level": 40 } ],
              "anomalies": {{anomalies}} }
            """);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}
