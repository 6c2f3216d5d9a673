using System.Collections.Concurrent;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// "What is running on this endpoint" - the process picture a desk-side helper
/// takes a user through before telling them to press Ctrl+Alt+Del.
/// </summary>
/// <remarks>
/// Process enumeration is a per-process walk and costs tens of milliseconds on
/// a busy endpoint, so the ranked process list is cached for a short TTL. The
/// per-process enrichment - image path, owner, version info, signature and
/// catalog match - is built lazily, only for the rows a caller takes, and the
/// image path and owner are cached separately per process instance. CPU% for
/// the whole table is computed at sample time, since it needs two CPU-time
/// samples a known interval apart.
/// </remarks>
public sealed class ProcessInspectorService
{
    /// <summary>Three seconds: short enough that a 5-second poll always sees a
    /// fresh sample, long enough to collapse burst reads.
    /// </summary>
    public static readonly TimeSpan DefaultCacheTtl = TimeSpan.FromSeconds(3);

    /// <summary>Gap between the two CPU-time samples of a cold read. The cost
    /// of a first read rather than of every read - subsequent reads diff
    /// against the previous sample.</summary>
    private static readonly TimeSpan PrimeWindow = TimeSpan.FromMilliseconds(250);

    private readonly TimeSpan _cacheTtl;
    private readonly TimeProvider _timeProvider;
    private readonly ISystemProcessList _processList;
    private readonly ProcessCatalog _catalog;
    private readonly IServiceHostMap _services;

    private CacheEntry? _cache;
    private Dictionary<ProcessKey, TimeSpan>? _prevCpuTimes;
    private DateTimeOffset _prevSampledAt;
    private readonly SemaphoreSlim _sampleGate = new(1, 1);

    /// <summary>
    /// Per-process enrichment that never changes for a given process instance:
    /// the image path and owner (one token open).
    /// Survives TTL expiry, bounded to the live process set.
    /// </summary>
    private readonly ConcurrentDictionary<ProcessKey, (string? ImagePath, string? Owner)> _images
        = new();

    /// <param name="cacheTtl">How long a sample is reused; default
    /// <see cref="DefaultCacheTtl"/>.</param>
    /// <param name="timeProvider">Clock; injectable so tests age the cache
    /// without sleeping.</param>
    public ProcessInspectorService(TimeSpan? cacheTtl = null,
        TimeProvider? timeProvider = null,
        ISystemProcessList? processList = null,
        ProcessCatalog? catalog = null,
        IServiceHostMap? services = null)
    {
        _cacheTtl = cacheTtl ?? DefaultCacheTtl;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _processList = processList ?? SystemProcessLists.ForThisPlatform();
        _catalog = catalog ?? ProcessCatalog.Default;

        _services = services ?? (OperatingSystem.IsWindows()
            ? new WindowsServiceHostMap()
            : EmptyServiceHostMap.Instance);
    }

    /// <summary>Every process, ranked by CPU and then by working set.</summary>
    public Task<(int TotalCount, IReadOnlyList<ProcessInfoDto> Processes)>
        GetAllProcessesAsync(CancellationToken cancellationToken)
    {
        return GetTopProcessesAsync(int.MaxValue, cancellationToken);
    }

    /// <summary>The first <paramref name="count"/> processes ranked by CPU and
    /// then by working set. A non-positive count yields an empty list and a
    /// still-populated <c>TotalCount</c>.</summary>
    public async Task<(int TotalCount, IReadOnlyList<ProcessInfoDto> Processes)>
        GetTopProcessesAsync(int count, CancellationToken cancellationToken)
    {
        // Fast path without the gate; a fresh cache never waits on a sample in progress.
        if (TryGetFresh(count, _timeProvider.GetUtcNow(), out var fresh))
        {
            return fresh;
        }

        // One sampler at a time. The gate also guards _prevCpuTimes and _prevSampledAt, which are
        // only touched inside it.
        await _sampleGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Another request may have completed the sample while this one
            // waited for the gate.
            if (TryGetFresh(count, _timeProvider.GetUtcNow(), out fresh))
            {
                return fresh;
            }

            var ranked = await SampleProcessesAsync(cancellationToken).ConfigureAwait(false);
            // Enrich is passed in, not called, so path, version and signature lookups run only for
            // the rows a caller takes.
            var entry = new CacheEntry(ranked, _timeProvider.GetUtcNow(), Enrich);
            // Published only after it is fully built, so readers outside the gate never see a
            // partial entry.
            Volatile.Write(ref _cache, entry);
            return entry.Take(count);
        }
        finally
        {
            _sampleGate.Release();
        }
    }

    /// <summary>Drops the cached sample, so the next read re-enumerates
    /// processes whatever the TTL says. The CPU baseline is deliberately kept:
    /// the next read then measures CPU across the real gap since the previous
    /// sample, instead of paying <see cref="PrimeWindow"/> again.</summary>
    public void Invalidate()
    {
        // Only the cache is cleared; the CPU baseline and the image cache stay.
        Volatile.Write(ref _cache, null);
    }

    private bool TryGetFresh(int count, DateTimeOffset now,
        out (int TotalCount, IReadOnlyList<ProcessInfoDto> Processes) result)
    {
        var cache = Volatile.Read(ref _cache);

        if (cache is not null && now - cache.CachedAt < _cacheTtl)
        {
            result = cache.Take(count);
            return true;
        }

        result = default;
        return false;
    }

    private async Task<IReadOnlyList<(SystemProcessEntry Entry, double? CpuPercent)>>
        SampleProcessesAsync(CancellationToken cancellationToken)
    {
        // A first read, or one whose baseline is more than two TTLs old, pays
        // one prime window: CPU% is a difference of two samples, and a stale
        // baseline would average CPU over minutes rather than report what is
        // happening now.
        var stalePair = _cacheTtl + _cacheTtl;

        // The baseline is replaced before the delay, so the elapsed time is measured from this
        // snapshot.
        if (_prevCpuTimes is null || _timeProvider.GetUtcNow() - _prevSampledAt > stalePair)
        {
            _prevCpuTimes = SnapshotCpuTimes();
            _prevSampledAt = _timeProvider.GetUtcNow();
            await Task.Delay(PrimeWindow, cancellationToken);
        }

        var sampledAt = _timeProvider.GetUtcNow();
        // Clamped to 1 ms so an unmoved clock, such as a test provider, cannot divide by zero.
        var elapsedMs = Math.Max(1, (sampledAt - _prevSampledAt).TotalMilliseconds);
        var cores = Math.Max(1, Environment.ProcessorCount);

        var entries = _processList.Read();
        var currentCpu = new Dictionary<ProcessKey, TimeSpan>(entries.Count);
        var ranked = new List<(SystemProcessEntry Entry, double? CpuPercent)>(entries.Count);

        foreach (var entry in entries)
        {
            // The start time is part of the key, so a reused pid is never diffed against the CPU
            // time of the process that held it before.
            var key = new ProcessKey(entry.Pid, entry.StartTime);
            currentCpu[key] = entry.CpuTime;

            double? cpuPercent = null;

            if (_prevCpuTimes.TryGetValue(key, out var previous))
            {
                // Example: 2 cores, a 1000 ms window and 500 ms of CPU give 500 / (1000 * 2) * 100
                // = 25.0%.
                var cpuMs = (entry.CpuTime - previous).TotalMilliseconds;

                // A process starting between the two samples has no previous
                // reading: CPU stays null rather than reading as zero. All
                // cores fully busy over the window is 100%; clamped so clock
                // granularity cannot report over the ceiling.
                cpuPercent = Math.Round(
                    Math.Clamp(cpuMs / (elapsedMs * cores) * 100.0, 0, 100), 1);
            }

            ranked.Add((entry, cpuPercent));
        }

        // Evict closed processes so the enrichment cache stays bounded.
        foreach (var key in _images.Keys)
        {
            if (!currentCpu.ContainsKey(key))
            {
                _images.TryRemove(key, out _);
            }
        }

        // The current readings become the baseline for the next sample, including for processes
        // seen for the first time.
        _prevCpuTimes = currentCpu;
        _prevSampledAt = sampledAt;

        // A null CPU ranks as 0, so new processes sort among idle ones by working set.
        return ranked
            .OrderByDescending(p => p.CpuPercent ?? 0)
            .ThenByDescending(p => p.Entry.WorkingSetBytes)
            .ToArray();
    }

    private ProcessInfoDto Enrich(SystemProcessEntry entry, double? cpuPercent)
    {
        string? imagePath = null;
        string? owner = null;

        string? fileDescription = null;
        string? companyName = null;
        string? productName = null;

        bool? signatureValid = null;
        string? signerSubject = null;

        if (OperatingSystem.IsWindows())
        {
            var key = new ProcessKey(entry.Pid, entry.StartTime);

            if (_images.TryGetValue(key, out var cached))
            {
                (imagePath, owner) = cached;
            }
            else
            {
                // Resolved once per process instance, not once per refresh:
                // each read is a process handle plus a token open, and the
                // answer for a live (pid, startTime) cannot change.
                (imagePath, owner) = ProcessImage.Read(entry.Pid);

                // Only cached when a path was found and the start time is known. Without a start
                // time the key cannot tell reused pids apart, and a null path is retried on the
                // next enrichment.
                if (imagePath is not null && entry.StartTime is not null)
                {
                    _images[key] = (imagePath, owner);
                }
            }

            (fileDescription, companyName, productName) = ImageVersionInfo.Read(imagePath);
            (signatureValid, signerSubject) = ImageSignature.Read(imagePath);
        }

        var match = _catalog.Match(entry.Name, imagePath, signatureValid, signerSubject);

        var hostedServices = HostedServices(
            _services, _catalog, entry.Pid, entry.StartTime,
            describe: match is not null && match.Verified != false);

        return new ProcessInfoDto(
            entry.Pid,
            entry.Name,
            entry.WorkingSetBytes,
            cpuPercent,
            Path: imagePath,
            User: owner,
            StartTime: entry.StartTime,
            Description: fileDescription,
            Publisher: companyName,
            Product: productName,
            Signed: signatureValid,
            Signer: signerSubject,
            SessionId: entry.SessionId,
            CatalogId: match?.Entry.Id,
            CatalogName: match?.Entry.Name,
            IsWindows: match?.Entry.System,
            Verified: match?.Verified,
            Services: hostedServices.Count == 0 ? null : hostedServices
        );
    }

    // The per-pid service reverse-map: a shared service host resolves to the
    // logical services it is serving rather than the host executable. Catalog
    // ids are attached only when the caller asks for them, i.e. when the
    // process matched a catalog entry that is not known to be unverified.
    internal static IReadOnlyList<HostedServiceDto> HostedServices(IServiceHostMap services,
        ProcessCatalog catalog, int pid, DateTimeOffset? startedAt, bool describe)
    {
        return services.For(pid, startedAt)
            .Select(s => new HostedServiceDto(s.Name, s.DisplayName,
                describe ? catalog.ServiceId(s.Name) : null))
            .ToArray();
    }

    private Dictionary<ProcessKey, TimeSpan> SnapshotCpuTimes()
    {
        var entries = _processList.Read();
        var snapshot = new Dictionary<ProcessKey, TimeSpan>(entries.Count);

        foreach (var entry in entries)
        {
            snapshot[new ProcessKey(entry.Pid, entry.StartTime)] = entry.CpuTime;
        }

        return snapshot;
    }

    /// <summary>One cached sample plus lazily-built per-count views.</summary>
    private sealed class CacheEntry
    {
        private readonly IReadOnlyList<(SystemProcessEntry Entry, double? CpuPercent)> _ranked;
        private readonly Lazy<ProcessInfoDto>[] _enriched;
        private readonly Dictionary<int, IReadOnlyList<ProcessInfoDto>> _tops = new();

        public CacheEntry(IReadOnlyList<(SystemProcessEntry Entry, double? CpuPercent)> ranked,
            DateTimeOffset cachedAt, Func<SystemProcessEntry, double?, ProcessInfoDto> enrich)
        {
            _ranked = ranked;
            CachedAt = cachedAt;

            _enriched = new Lazy<ProcessInfoDto>[ranked.Count];

            for (var i = 0; i < ranked.Count; i++)
            {
                var (entry, cpu) = ranked[i];
                // Lazy's default thread-safe mode runs enrich at most once per row, even when Take
                // is called concurrently.
                _enriched[i] = new Lazy<ProcessInfoDto>(() => enrich(entry, cpu));
            }
        }

        public DateTimeOffset CachedAt { get; }

        public (int TotalCount, IReadOnlyList<ProcessInfoDto> Processes) Take(int count)
        {
            // For example, int.MaxValue becomes the row count, and a negative count becomes 0.
            var take = Math.Clamp(count, 0, _ranked.Count);

            lock (_tops)
            {
                if (_tops.TryGetValue(take, out var cached))
                {
                    return (_ranked.Count, cached);
                }
            }

            var dtos = new ProcessInfoDto[take];

            for (var i = 0; i < take; i++)
            {
                // Rows are shared across counts, so a top 5 taken after a top 10 reuses the same
                // enriched rows.
                dtos[i] = _enriched[i].Value;
            }

            // Re-checked under the lock so racing callers for the same count all return the one
            // stored array.
            lock (_tops)
            {
                if (!_tops.TryGetValue(take, out var shared))
                {
                    _tops[take] = shared = dtos;
                }

                return (_ranked.Count, shared);
            }
        }
    }

    /// <summary>Process identity that survives pid reuse.</summary>
    private readonly record struct ProcessKey(int Pid, DateTimeOffset? StartTime);
}
