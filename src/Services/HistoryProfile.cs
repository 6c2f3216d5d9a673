using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelteNo.Core.Services;

// An authored "story" for the simulated-history demo feed.
//
// A profile describes the figure an SME actually reads: a working day that leaves
// a trace and goes dead at night, series with their own level, noise and events,
// and the anomalies somebody will be asked about at month end.
//
// Content lives in JSON rather than code: it narrates plausible demo data and has
// no business being recompiled.

public sealed record HistoryProfile(
    [property: JsonPropertyName("name")]        string Name,
    [property: JsonPropertyName("days")]        double Days,
    [property: JsonPropertyName("seed")]        int    Seed,
    [property: JsonPropertyName("offHours")]    IReadOnlyList<int>           OffHours,
    [property: JsonPropertyName("series")]      IReadOnlyList<ProfileSeries> Series,
    [property: JsonPropertyName("anomalies")]   IReadOnlyList<ProfileAnomaly> Anomalies = null!)
{
    // Profile files may carry comments and trailing commas.
    private static readonly JsonSerializerOptions Json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Reads the whole file as text and throws on any missing file, unreadable file or malformed
    /// JSON; no partial profile is ever returned.
    /// </summary>
    public static HistoryProfile Load(string path)
    {
        // Binding goes through the record's constructor, so JSON keys must match the
        // JsonPropertyName names; absent optional lists such as "anomalies" or "events" arrive as
        // null, not empty, and callers must check.
        var profile = JsonSerializer.Deserialize<HistoryProfile>(File.ReadAllText(path), Json);

        // A file that deserialised to nothing is a corrupt profile, not an empty one.
        return profile ?? throw new InvalidDataException($"{path} is not a history profile.");
    }
}

/// <summary>
/// One simulated metric series. Level is the baseline; WorkHoursAdd is added between WorkStartHour
/// and WorkEndHour, 9 to 17 unless overridden, and the defaults of zero for WeekendFactor, Noise
/// and PerHour apply to any key the file leaves out. Only the shown defaults are guaranteed; how
/// the feed combines them is decided by its reader.
/// </summary>
public sealed record ProfileSeries(
    [property: JsonPropertyName("metric")]         string Metric,
    [property: JsonPropertyName("key")]            string Key,
    [property: JsonPropertyName("unit")]           string Unit,
    [property: JsonPropertyName("level")]          double Level,
    [property: JsonPropertyName("workHoursAdd")]   double WorkHoursAdd   = 0,
    [property: JsonPropertyName("workStartHour")]  int    WorkStartHour = 9,
    [property: JsonPropertyName("workEndHour")]    int    WorkEndHour   = 17,
    [property: JsonPropertyName("weekendFactor")]  double WeekendFactor = 0,
    [property: JsonPropertyName("noise")]          double Noise         = 0,
    [property: JsonPropertyName("everyMinutes")]   int    EveryMinutes  = 1,
    [property: JsonPropertyName("perHour")]        double PerHour       = 0,
    [property: JsonPropertyName("events")]         IReadOnlyList<ProfileEvent> Events = null!);

// One annotation for the chart, with its expected and actual values.
public sealed record ProfileAnomaly(
    [property: JsonPropertyName("metric")]               string Metric,
    [property: JsonPropertyName("severity")]             string Severity,
    [property: JsonPropertyName("expected")]             double Expected,
    [property: JsonPropertyName("actual")]               double Actual,
    [property: JsonPropertyName("startMinutesBeforeEnd")] int StartMinutesBeforeEnd,
    [property: JsonPropertyName("durationMinutes")]      int?   DurationMinutes = null,
    [property: JsonPropertyName("key")]                  string Key            = null!,
    [property: JsonPropertyName("processName")]          string ProcessName    = null!,
    [property: JsonPropertyName("resolvedReason")]       string ResolvedReason = null!,
    [property: JsonPropertyName("baselineTier")]         string BaselineTier   = null!,
    [property: JsonPropertyName("unit")]                 string Unit           = null!);
