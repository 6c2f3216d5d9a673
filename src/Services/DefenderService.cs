using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// Microsoft Defender's status for the status endpoint, the snapshot and the issue rules, cached
/// briefly because the WMI read is slow and all three ask for it.
/// </summary>
public sealed class DefenderService
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(20);
    private const string WmiSource = "MSFT_MpComputerStatus";

    private readonly Func<CancellationToken, Task<RawDefenderStatus>>? _readStatus;
    private readonly Func<bool> _isSupported;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _readTimeout;
    private readonly Func<string?>? _fullScanRunningSince;
    private readonly InvalidatableCache<DefenderStatusDto> _cache;

    /// <summary>
    /// Each null takes the real one: the WMI reader, the Windows check, the system clock, the
    /// default cache window and read timeout. <paramref name="fullScanRunningSince"/> tells when a
    /// full scan this agent started is running.
    /// </summary>
    public DefenderService(
        Func<CancellationToken, Task<RawDefenderStatus>>? readStatus,
        Func<bool>? isSupported,
        TimeProvider? timeProvider,
        TimeSpan? ttl,
        TimeSpan? readTimeout,
        Func<string?>? fullScanRunningSince)
    {
        _readStatus = readStatus ?? (OperatingSystem.IsWindows() ? WindowsDefenderStatusReader.ReadAsync : null);
        _isSupported = isSupported ?? OperatingSystem.IsWindows;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _readTimeout = readTimeout ?? DefaultReadTimeout;
        _fullScanRunningSince = fullScanRunningSince;
        _cache = new InvalidatableCache<DefenderStatusDto>(ttl ?? DefaultTtl, _timeProvider, s => s.CollectedAt);
    }

    public async Task<DefenderStatusDto> GetStatusAsync(CancellationToken cancellationToken)
    {
        var status = await _cache.GetAsync(CollectAsync, cancellationToken).ConfigureAwait(false);
        // The running scan is read on every call, not cached with the status: it starts and ends
        // on its own clock.
        return status with { FullScanRunningSince = _fullScanRunningSince?.Invoke() };
    }

    /// <summary>Drops the cached status so the next read asks Defender again.</summary>
    public void Invalidate() => _cache.Invalidate();

    private async Task<DefenderStatusDto> CollectAsync(CancellationToken cancellationToken)
    {
        if (_readStatus is null || !_isSupported())
        {
            return Unavailable("unavailable", "Microsoft Defender is only available on Windows.");
        }

        RawDefenderStatus raw;
        try
        {
            // The snapshot waits on this read with no token of its own, so a hung provider must
            // not hold it forever.
            raw = await _readStatus(cancellationToken).WaitAsync(_readTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return Unavailable(WmiSource, "Microsoft Defender did not answer in time.");
        }

        if (!raw.Available)
        {
            return Unavailable(WmiSource, raw.Error is null
                ? "Microsoft Defender status could not be read."
                : $"Microsoft Defender status could not be read: {raw.Error}");
        }

        return new DefenderStatusDto(
            Source: WmiSource,
            Available: true,
            RealTimeProtectionEnabled: raw.RealTimeProtectionEnabled,
            AntivirusEnabled: raw.AntivirusEnabled,
            AntispywareEnabled: raw.AntispywareEnabled,
            ServiceEnabled: raw.ServiceEnabled,
            TamperProtectionEnabled: raw.TamperProtected,
            ProductVersion: raw.ProductVersion,
            SignatureLastUpdated: raw.SignatureLastUpdated?.ToString("o"),
            QuickScanEndTime: raw.QuickScanEndTime?.ToString("o"),
            FullScanEndTime: raw.FullScanEndTime?.ToString("o"),
            Message: raw.RealTimeProtectionEnabled == false
                ? "Real-time protection is off."
                : "Microsoft Defender status was read.",
            CollectedAt: _timeProvider.GetUtcNow());
    }

    private DefenderStatusDto Unavailable(string source, string message) => new(
        source, false, null, null, null, null, null, null, null, null, null, message, _timeProvider.GetUtcNow());
}
