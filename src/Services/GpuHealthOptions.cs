/*
 * Holds the GPU health tuning values: how many days of display-driver events are read (default 7)
 * and how many driver recoveries it takes to raise a warning (default 3).
 */
namespace MelteNo.Core.Services;

public sealed class GpuHealthOptions
{
    public const int DefaultEventLookbackDays = 7; public const int MinimumEventLookbackDays = 1; public const int MaximumEventLookbackDays = 30;
    public const int DefaultTdrWarningCount = 3; public const int MinimumTdrWarningCount = 2; public const int MaximumTdrWarningCount = 20;
    public int EventLookbackDays { get; init; } = DefaultEventLookbackDays; public TimeSpan EventLookback => TimeSpan.FromDays(EventLookbackDays);
    public int TdrWarningCount { get; init; } = DefaultTdrWarningCount;
}
