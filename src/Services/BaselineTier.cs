/*
 * Baseline grouping tiers, from all hours pooled up to hour-of-week granularity.
 */
namespace MelteNo.Core;

public enum BaselineTier
{
    AllHours,
    HourOfDay,
    DayTypeHour,
    HourOfWeek,
}
