using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The security posture (products, firewall, verdict) from Security Center on Windows and from
/// the system's own checks on macOS, and where a registered product may be launched from. One
/// cached reading serves both, so a launch target is checked against the products just shown.
/// </summary>
public sealed class SecurityPostureService
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(30);

    private readonly Func<CancellationToken, Task<RawSecurityPosture>>? _readWindows;
    private readonly Func<MacPostureOutputs>? _readMac;
    private readonly Func<string, bool> _fileExists;
    private readonly TimeProvider _timeProvider;
    private readonly InvalidatableCache<Reading> _cache;

    public SecurityPostureService()
        : this(
            OperatingSystem.IsWindows() ? WindowsSecurityPostureReader.ReadAsync : null,
            OperatingSystem.IsMacOS() ? MacPostureReader.Read : null,
            File.Exists,
            null)
    {
    }

    /// <summary>Takes the raw readers; with neither, the posture is unavailable.</summary>
    internal SecurityPostureService(
        Func<CancellationToken, Task<RawSecurityPosture>>? readWindows,
        Func<MacPostureOutputs>? readMac,
        Func<string, bool> fileExists,
        TimeProvider? timeProvider)
    {
        _readWindows = readWindows;
        _readMac = readMac;
        _fileExists = fileExists;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _cache = new InvalidatableCache<Reading>(DefaultTtl, _timeProvider, r => r.Posture.CollectedAt);
    }

    public async Task<SecurityPostureDto> GetAsync(CancellationToken cancellationToken)
        => (await _cache.GetAsync(CollectAsync, cancellationToken).ConfigureAwait(false)).Posture;

    /// <summary>The executable of the registered product <paramref name="name"/>, or why none may
    /// be launched.</summary>
    public async Task<SecurityProductLaunchTargetDto> GetLaunchTargetAsync(string name, CancellationToken cancellationToken)
    {
        var reading = await _cache.GetAsync(CollectAsync, cancellationToken).ConfigureAwait(false);
        return SecurityPostureNormalizationCore.LaunchTarget(reading.Raw, name, _fileExists, ImageSignature.Read);
    }

    /// <summary>Drops the cached reading so the next one asks the system again.</summary>
    public void Invalidate() => _cache.Invalidate();

    private async Task<Reading> CollectAsync(CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        if (_readWindows is not null)
        {
            var raw = await _readWindows(cancellationToken).ConfigureAwait(false);
            return new Reading(SecurityPostureNormalizationCore.Normalize(raw, now, _fileExists), raw);
        }

        if (_readMac is not null)
        {
            var outputs = await Task.Run(_readMac, cancellationToken).ConfigureAwait(false);
            return new Reading(SecurityPostureNormalizationCore.Normalize(outputs, now), null);
        }

        return new Reading(new SecurityPostureDto("unavailable", false, SecurityVerdicts.Unknown,
            Array.Empty<SecurityProductDto>(), new FirewallPostureDto(null, null, null),
            "Security posture is only read on Windows and macOS.", now), null);
    }

    /// <summary>The posture with the Windows reading it came from (null elsewhere), which the
    /// launch target needs for the products' paths.</summary>
    private sealed record Reading(SecurityPostureDto Posture, RawSecurityPosture? Raw);
}
