namespace MelteNo.Core.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The same freshness and single-flight discipline as SnapshotCache, with invalidation and
/// generation. A change receipt raises the generation; a collection already in flight may have
/// read state from before that change, so it can return its stale result but cannot cache it.
/// </summary>
internal sealed class InvalidatableCache<T> where T : class
{
    private readonly TimeSpan _ttl;
    private readonly TimeProvider _timeProvider;
    private readonly Func<T, DateTimeOffset> _stampOf;
    private readonly SemaphoreSlim _collectionGate = new(1, 1);

    private Entry? _entry;
    private long _generation;

    /// <summary>Pins the freshness window, the time source, and how to read a result's stamp.</summary>
    public InvalidatableCache(TimeSpan ttl, TimeProvider timeProvider, Func<T, DateTimeOffset> stampOf)
    {
        _ttl = ttl;
        _timeProvider = timeProvider;
        _stampOf = stampOf;
    }

    /// <summary>Returns a fresh result, collecting under single-flight when none is held.</summary>
    public async Task<T> GetAsync(
        Func<CancellationToken, Task<T>> collect,
        CancellationToken cancellationToken)
    {
        // A lock-free fast path; the check is repeated after taking the gate because another
        // caller may have stored a result while this one waited.
        if (TryGetFresh(out var cached))
        {
            return cached;
        }

        await _collectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (TryGetFresh(out cached))
            {
                return cached;
            }

            // The generation is read before collecting, so an Invalidate during the collection
            // makes the comparison below fail and the result is returned to this caller but never
            // stored.
            var generation = Interlocked.Read(ref _generation);
            var result = await collect(cancellationToken).ConfigureAwait(false);
            if (Interlocked.Read(ref _generation) == generation)
            {
                // The stamp comes from the result itself rather than the current time, so
                // freshness is measured from when the data was gathered, not when collection
                // finished.
                Volatile.Write(ref _entry, new Entry(result, _stampOf(result), generation));
            }

            return result;
        }
        finally
        {
            _collectionGate.Release();
        }
    }

    /// <summary>Raises the generation and drops the entry, so a change receipt cannot be papered
    /// over by a fresh-enough hold and an in-flight collection cannot write back its old read.</summary>
    public void Invalidate()
    {
        Interlocked.Increment(ref _generation);
        Volatile.Write(ref _entry, null);
    }

    private bool TryGetFresh(out T value)
    {
        var entry = Volatile.Read(ref _entry);
        // Strictly less than the TTL, so an entry exactly TTL old is already stale; a result
        // stamped in the future stays fresh until the clock passes it plus the TTL. An entry
        // written just after an Invalidate carries the generation before it, and is not served.
        if (entry is not null && entry.Generation == Interlocked.Read(ref _generation)
            && _timeProvider.GetUtcNow() - entry.CachedAt < _ttl)
        {
            value = entry.Value;
            return true;
        }

        value = null!;
        return false;
    }

    private sealed record Entry(T Value, DateTimeOffset CachedAt, long Generation);
}
