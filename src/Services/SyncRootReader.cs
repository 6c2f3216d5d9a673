namespace MelteNo.Core.Services;

/// <summary>
/// Reads the Shell sync-root registrations, giving the cloud-storage tray its own fetch separate from
/// <see cref="InventoryCollector.CaptureAsync"/>.
///
/// The tray only needs this for the folders that actually have cloud storage. Re-collecting the whole inventory
/// every few seconds to answer that one question would cost far more than the list being checked, and the list
/// changes far less often than the tray is repainted. Asking just this costs a few registry reads.
///
/// A registration that cannot be read is skipped and the rest are still returned; only a listing that cannot be
/// read at all gives an empty result.
/// </summary>
public sealed class SyncRootReader
{
    /// <summary>How long one read stays fresh, unless the constructor is given another value.</summary>
    public static readonly TimeSpan DefaultFreshFor = TimeSpan.FromMinutes(5);

    private readonly ISyncRootRegistry _registry;
    private readonly string? _userSid;
    private readonly TimeProvider _time;
    private readonly TimeSpan _freshFor;
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Read; the roots and their read time are always replaced together under
    /// _gate.
    /// </summary>
    private (IReadOnlyList<SyncRoot> Roots, DateTimeOffset At)? _cached;

    public SyncRootReader(ISyncRootRegistry registry, string? userSid, TimeProvider? time = null, TimeSpan? freshFor = null)
    {
        _registry = registry;
        _userSid = userSid;
        _time = time ?? TimeProvider.System;
        _freshFor = freshFor ?? DefaultFreshFor;
    }

    /// <summary>
    /// The registrations that apply to the person running this tray. Never throws: unknown is not a failure here
    /// (see the type's remarks).
    ///
    /// Cached for the fresh-for period, an empty result from a failed listing included: the tray asks again every
    /// few seconds, and the registry is not re-read on every ask.
    /// </summary>
    public IReadOnlyList<SyncRoot> Read()
    {
        // Concurrent callers wait here rather than each re-reading the registry while the cache is
        // stale.
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // Stale once the age reaches _freshFor; a zero period rereads on every call.
            if (_cached is { } cached && now - cached.At < _freshFor)
            {
                return cached.Roots;
            }

            var read = ReadNow();
            // Stamped with the time taken before the read, so a slow read shortens how long its
            // result stays fresh.
            _cached = (read, now);
            return read;
        }
    }

    private IReadOnlyList<SyncRoot> ReadNow()
    {
        // With no SID no name can match, so nothing is listed; this empty result is cached too.
        if (string.IsNullOrEmpty(_userSid))
        {
            return Array.Empty<SyncRoot>();
        }

        IReadOnlyList<string> names;
        try
        {
            names = _registry.RegistrationNames();
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            // The listing is not there to read (no Shell, no registry access, no elevation).
            return Array.Empty<SyncRoot>();
        }

        var roots = new List<SyncRoot>();
        foreach (var name in names)
        {
            // {providerId}!{userSid}; a name without a "!" or for another user is skipped
            var parts = name.Split('!');
            if (parts.Length < 2 || parts[0].Length == 0 || !string.Equals(parts[1], _userSid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            SyncRootRegistration? registration;
            try
            {
                registration = _registry.Read(name);
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                // Only this registration is lost; the loop carries on with the next name.
                continue;
            }

            // a registration that has just been unregistered may still be listed until the Shell notices
            if (registration is null)
            {
                continue;
            }

            // Only entries keyed by this user's SID with a trimmed, fully qualified path survive:
            // "C:\Sync" stays, while "Sync" or "C:Sync" is dropped.
            var paths = registration.UserSyncRoots
                .Where(value => string.Equals(value.Key, _userSid, StringComparison.OrdinalIgnoreCase))
                .Select(value => value.Value?.Trim())
                .Where(path => !string.IsNullOrEmpty(path) && Path.IsPathFullyQualified(path!))
                .Select(path => path!)
                .ToArray();

            // A provider left with no usable path is not listed at all.
            if (paths.Length == 0)
            {
                continue;
            }

            var providerId = parts[0];
            roots.Add(new SyncRoot(providerId, DisplayName(registration.DisplayNameResource, providerId), paths));
        }

        return roots;
    }

    /// <summary>
    /// Prefers the provider's own registered name (an "@shell32.dll,-8" indirect resource has to be resolved
    /// first, so as written in the registry it is never readable text), then the provider name table, then the
    /// provider's own id.
    /// </summary>
    private string DisplayName(string? resource, string providerId)
    {
        var registered = resource?.Trim();
        if (string.IsNullOrEmpty(registered))
        {
            return FriendlyName(providerId);
        }

        // Text without a leading '@' is already readable and is shown as written.
        if (!registered.StartsWith('@'))
        {
            return registered;
        }

        try
        {
            var resolved = _registry.ResolveIndirectString(registered)?.Trim();
            // A resolver result that is null or blank falls back to the name table.
            return string.IsNullOrEmpty(resolved) ? FriendlyName(providerId) : resolved;
        }
        catch (Exception ex) when (IsReadFailure(ex))
        {
            return FriendlyName(providerId);
        }
    }

    /// <summary>
    /// What a person would call it. Provider ids are versioned and suffixed, so they are matched on their start,
    /// and an id nothing here recognises is returned as it is.
    /// </summary>
    public static string FriendlyName(string providerId)
    {
        // Checked in this order on the trimmed id, ignoring case, so an id starting "dropbox"
        // gives "Dropbox"; an unknown id comes back trimmed.
        var id = providerId.Trim();
        if (id.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
        if (id.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
        if (id.StartsWith("iCloud", StringComparison.OrdinalIgnoreCase)) return "iCloud Drive";
        if (id.StartsWith("Box", StringComparison.OrdinalIgnoreCase)) return "Box";
        if (id.StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase) || id.StartsWith("DriveFS", StringComparison.OrdinalIgnoreCase)) return "Google Drive";
        return id;
    }

    /// <summary>
    /// A narrow question, not a broad catch, which would swallow a genuine bug and report it as "no cloud storage
    /// here".
    /// </summary>
    private static bool IsReadFailure(Exception ex) =>
        ex is UnauthorizedAccessException or System.Security.SecurityException
            or IOException or System.ComponentModel.Win32Exception or ArgumentException;
}
