using System.Text.Json.Serialization;

namespace MelteNo.Core.Services;

/// <summary>
/// A fixed stretch of a simulated history, written as an offset back from the end of the span
/// rather than a clock time: <c>startMinutesBeforeEnd</c> names the distance back from "now",
/// and the stretch lasts <c>durationMinutes</c> from there.
/// </summary>
/// <param name="Type">
/// "bump" adds <see cref="Add"/> for the whole stretch; "ramp" climbs linearly from zero to
/// <see cref="Add"/> across it.
/// </param>
public sealed record ProfileEvent(string Type, int StartMinutesBeforeEnd, int DurationMinutes, double Add)
{
    /// <summary>
    /// JSON names are camelCase and bind to the positional parameters through these init
    /// properties.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = Type;
    /// <summary>
    /// Counted back from the last generated minute, which is 1; larger values lie earlier in the
    /// history.
    /// </summary>
    [JsonPropertyName("startMinutesBeforeEnd")] public int StartMinutesBeforeEnd { get; init; } = StartMinutesBeforeEnd;
    /// <summary>
    /// Zero or negative means the event never applies.
    /// </summary>
    [JsonPropertyName("durationMinutes")] public int DurationMinutes { get; init; } = DurationMinutes;
    [JsonPropertyName("add")] public double Add { get; init; } = Add;
}
