namespace MelteNo.Core.Services;

/// <summary>
/// One hour's aggregate for one key, ready to be written as one row.
/// </summary>
/// <param name="Key">Identifies the row.</param>
/// <param name="HourStartUnixSeconds">The top of the hour, as epoch seconds.</param>
/// <param name="Aggregate">What the hour held.</param>
public readonly record struct HourAggregate(string Key, long HourStartUnixSeconds, MetricAggregate Aggregate);
