namespace MelteNo.Core.Services;

/// <summary>
/// The battery fact set: charge state from the OS, and the capacity of each
/// pack. A desktop simply has no packs.
/// </summary>
public sealed class BatteryHealthService
{
    private readonly IBatteryHealthSources _sources;
    private readonly TimeProvider _time;

    private (DateTimeOffset At, IReadOnlyList<BatteryFacts>? Facts)? _cached;
    private readonly object _gate = new();

    /// <summary>
    /// Reads through <paramref name="sources"/>; the clock defaults to the
    /// system's.
    /// </summary>
    public BatteryHealthService(
        IBatteryHealthSources sources, TimeProvider? time = null)
    {
        _sources = sources;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Pack facts are cached for ten minutes; a probe that could not read them
    /// is retried after a minute.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryUnreadAfter = TimeSpan.FromMinutes(1);

    /// <summary>The fact set, with the packs probed at most every ten minutes.</summary>
    public BatteryHealthDto Get()
    {
        var now = _time.GetUtcNow();
        // Charge is read on every call and never cached; only pack facts are.
        var charge = _sources.ReadCharge();
        IReadOnlyList<BatteryFacts>? batteries;

        lock (_gate)
        {
            // Refreshes when nothing is cached, or when the entry is older than its window: one
            // minute after a failed read, ten minutes after a successful one.
            if (_cached is not { } c ||
                now - c.At > (c.Facts is null ? RetryUnreadAfter : CacheFor))
            {
                // The probe runs inside the lock, so concurrent callers wait for one read rather
                // than each probing the packs.
                _cached = (now, _sources.ReadBatteries());
            }

            batteries = _cached.Value.Facts;
        }

        // A positive signal from either source wins, then a negative one; null only when neither
        // can tell.
        bool? hasBattery =
            charge.HasBattery == true || batteries is { Count: > 0 } ? true
            : charge.HasBattery == false || batteries is { Count: 0 } ? false
            : (bool?)null;

        return new BatteryHealthDto(
            batteries is not null,
            hasBattery,
            charge.PluggedIn,
            charge.Charging,
            charge.Percent,
            (batteries ?? [])
                .Take(4)
                .Select(battery => new BatteryCapacityDto(
                    DesignCapacityMwh: battery.RelativeCapacity ? null : battery.DesignCapacityMwh,
                    FullChargeCapacityMwh: battery.RelativeCapacity ? null : battery.FullChargeCapacityMwh,
                    HealthPercent: HealthOf(battery),
                    CycleCount: battery.CycleCount is > 0 ? battery.CycleCount : null,
                    Chemistry: string.IsNullOrWhiteSpace(battery.Chemistry)
                        ? null
                        : battery.Chemistry.Trim()))
                .ToList(),
            now);
    }

    /// <summary>
    /// The full-charge capacity against the design rating, as a whole
    /// percentage. A reading above the design rating is bounded rather than
    /// reported as over 100%.
    /// </summary>
    internal static int? HealthOf(BatteryFacts battery)
    {
        // A missing or non-positive figure yields null, which also avoids dividing by zero.
        if (battery.DesignCapacityMwh is not > 0 ||
            battery.FullChargeCapacityMwh is not > 0)
        {
            return null;
        }

        // Bounds at 100, so a pack whose full charge is 5200 against a 5000 design reports 100
        // rather than 104.
        return (int)Math.Min(
            100,
            Math.Round(100.0 * battery.FullChargeCapacityMwh.Value / battery.DesignCapacityMwh.Value));
    }
}
