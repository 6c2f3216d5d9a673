using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace MelteNo.Core.Services;

/// <summary>
/// One volume's identity without the volume itself: the facts a classifier reads, plain data so the identification
/// is a pure function callers can drive with a scripted volume. <see cref="VolumeSerial"/> is the 32-bit volume
/// serial number, absent when unreadable.
/// </summary>
public sealed record DriveVolumeFacts(string Name, string VolumeLabel, string FileSystem, uint? VolumeSerial);

/// <summary>
/// Establishes which provider owns a fixed drive from what the desktop client itself leaves on the volume and on the
/// machine, never from the path.
/// </summary>
/// <remarks>
/// <para>A volume must first look like the provider's (label and file system, or a provider-specific file system),
/// then be corroborated: by the client's persisted volume serial, by one of the client's registry keys, or by one of
/// its running processes.</para>
/// <para>A match is proof a client made the volume; a miss never proves anything.</para>
/// </remarks>
public static class CloudDriveClassifier
{
    public const string GoogleDrive = "Google Drive";
    public const string Rclone = "rclone";

    /// <summary>
    /// The volume serial number the Google Drive desktop client generates and persists for its volume.
    /// </summary>
    internal const uint GoogleDriveVolumeSerial = 428019990u;

    /// <summary>
    /// The provider owning <paramref name="volume"/>, from the first rule whose signature it matches; null when none
    /// matches, so a missed cloud drive stays local.
    /// </summary>
    public static string? Classify(DriveVolumeFacts volume, ICloudClientSignals clients)
    {
        // Order is claim precedence. The first rule that matches owns the volume, even if a later
        // rule would also match.
        foreach (var rule in Rules)
        {
            if (rule.Matches(volume, clients))
            {
                return rule.Provider;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether the volume label equals <paramref name="label"/>, ignoring case and surrounding whitespace.
    /// </summary>
    private static bool LabelIs(DriveVolumeFacts volume, string label) =>
        string.Equals(volume.VolumeLabel?.Trim(), label, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same comparison as LabelIs: ignores case and surrounding whitespace, and a null file system
    /// never matches.
    /// </summary>
    private static bool FileSystemIs(DriveVolumeFacts volume, string fileSystem) =>
        string.Equals(volume.FileSystem?.Trim(), fileSystem, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The fingerprint taxonomy, in claim precedence order.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        // The desktop sync client's volume: its label on FAT32, corroborated by its persisted volume serial, its
        // registry key or its running process. The label alone is user-settable, so it is deliberately not enough.
        new(GoogleDrive,
            volume => LabelIs(volume, "Google Drive") && FileSystemIs(volume, "FAT32"),
            volume => volume.VolumeSerial == GoogleDriveVolumeSerial,
            [@"HKCU\Software\Google\DriveFS"],
            ["GoogleDriveFS"]),
        new(Rclone,
            volume => FileSystemIs(volume, "FUSE-rclone"),
            null,
            [],
            ["rclone"]),
    ];

    /// <summary>
    /// Declarative so another provider is one entry: the volume must look like the provider's, then either corroborate
    /// on its own or be backed by one of <see cref="ClientKeys"/> / <see cref="ClientProcesses"/>.
    /// </summary>
    private sealed record Rule(
        string Provider,
        Func<DriveVolumeFacts, bool> LooksLike,
        Func<DriveVolumeFacts, bool>? VolumeCorroborates,
        string[] ClientKeys,
        string[] ClientProcesses)
    {
        /// <summary>
        /// Validated once at construction, so a malformed key fails when Rules is built rather than
        /// on the first lookup; KeyExists only knows these two hives and would throw for any other
        /// prefix.
        /// </summary>
        public string[] ClientKeys { get; } =
            Array.TrueForAll(ClientKeys, key =>
                key.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
                ? ClientKeys
                : throw new ArgumentException($"{Provider}: client keys must start with HKCU\\ or HKLM\\.", nameof(ClientKeys));

        /// <summary>
        /// A rule with no volume check and no keys or processes can never match, however closely
        /// the volume looks like the provider's. The Length guards keep an empty list from reaching
        /// the signal source at all.
        /// </summary>
        public bool Matches(DriveVolumeFacts volume, ICloudClientSignals clients) =>
            LooksLike(volume) &&
            (VolumeCorroborates?.Invoke(volume) == true
                || (ClientKeys.Length > 0 && clients.AnyKeyExists(ClientKeys))
                || (ClientProcesses.Length > 0 && clients.AnyProcessRunning(ClientProcesses)));
    }
}

/// <summary>
/// Identifies cloud-backed drives and the current user's registered sync roots.
/// </summary>
public sealed class CloudStorageDetector
{
    private readonly ICloudClientSignals? _clients;
    private readonly Func<string, DriveVolumeFacts?> _readVolume;
    private readonly SyncRootReader? _syncRoots;

    public CloudStorageDetector(ICloudClientSignals? clients, Func<string, DriveVolumeFacts?> readVolume, SyncRootReader? syncRoots)
    {
        _clients = clients;
        _readVolume = readVolume;
        _syncRoots = syncRoots;
    }

    /// <summary>
    /// The current user's real registrations and processes. Process list injected so a collection can share one
    /// snapshot between detectors.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static CloudStorageDetector ForCurrentUser(ISystemProcessList processes) =>
        new(
            new WindowsCloudClientSignals(processes),
            WindowsVolumeFacts.Read,
            new SyncRootReader(new WindowsSyncRootRegistry(), CurrentUserSid()));

    /// <summary>
    /// The logon account's own sync roots. No cloud-client signals and no volume identity are read on this platform.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public static CloudStorageDetector ForCurrentMacUser()
    {
        // The account name doubles as the user key for the sync-root reader, in the place a SID
        // fills on Windows.
        var user = Environment.UserName;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new(
            new NoCloudClients(),
            _ => null,
            new SyncRootReader(new MacSyncRootRegistry(home, user), user));
    }

    /// <summary>
    /// The provider owning the drive at <paramref name="driveRoot"/>, or null when it is local or unreadable.
    /// </summary>
    public string? DriveProvider(string driveRoot)
    {
        DriveVolumeFacts? volume;
        try
        {
            // The reader may return null or throw. Only I/O, access and interop failures are
            // absorbed, so any other exception still reaches the caller.
            volume = _readVolume(driveRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ExternalException)
        {
            return null;
        }

        // _clients is assumed non-null here. Both factories supply one, and the Mac factory's
        // NoCloudClients answers false, so only a volume check can corroborate there.
        return volume is not null ? CloudDriveClassifier.Classify(volume, _clients!) : null;
    }

    /// <summary>
    /// The sync roots registered on this device.
    /// </summary>
    public IReadOnlyList<SyncRoot> SyncRoots() => _syncRoots!.Read();

    [SupportedOSPlatform("windows")]
    private static string? CurrentUserSid()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException)
        {
            // Without a SID the sync-root reader gets null for the user, so it cannot select this
            // user's registrations.
            return null;
        }
    }

    private sealed class NoCloudClients : ICloudClientSignals
    {
        public bool AnyKeyExists(IReadOnlyList<string> keys) => false;

        public bool AnyProcessRunning(IReadOnlyList<string> processNames) => false;
    }
}

/// <summary>
/// Live desktop-client signals behind the positive identification: whether a client's registry key exists, and
/// whether any of a provider's processes is running.
/// </summary>
/// <remarks>
/// Both answers are snapshots read through a short freshness window: inside the window every volume sees one
/// consistent snapshot; past it the next read re-enumerates. Negative answers are cached too, so a sweep over volumes
/// scans the process list once, not once per volume.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class WindowsCloudClientSignals(ISystemProcessList processes) : ICloudClientSignals
{
    /// <summary>
    /// How long a snapshot stays authoritative.
    /// </summary>
    private static readonly long FreshForMs = (long)TimeSpan.FromMinutes(1).TotalMilliseconds;

    private readonly ISystemProcessList _processes = processes;
    private readonly object _gate = new();

    // key -> exists, with the tick it was read
    private readonly Dictionary<string, (bool Exists, long At)> _keys = new(StringComparer.OrdinalIgnoreCase);

    // running-process name set, with the tick it was read
    private (HashSet<string> Names, long At)? _running;

    public bool AnyKeyExists(IReadOnlyList<string> keys)
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            foreach (var key in keys)
            {
                // Each key keeps its own read tick, so a key first asked for late in a sweep is
                // not expired along with the older ones.
                if (!_keys.TryGetValue(key, out var read) || now - read.At >= FreshForMs)
                {
                    read = (KeyExists(key), now);
                    _keys[key] = read;
                }

                // Returns on the first existing key, so later keys in the list are neither read
                // nor refreshed on that call.
                if (read.Exists)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public bool AnyProcessRunning(IReadOnlyList<string> processNames)
    {
        HashSet<string> names;
        lock (_gate)
        {
            var now = Environment.TickCount64;
            // The one-minute window is measured on TickCount64, which is monotonic, so a
            // wall-clock change can neither expire the snapshot early nor keep it alive. A
            // snapshot read at tick 10,000 is reused until tick 70,000, and the next call at or
            // after that re-reads.
            if (_running is not { } cached || now - cached.At >= FreshForMs)
            {
                cached = (new HashSet<string>(_processes.Read().Select(p => p.Name), StringComparer.OrdinalIgnoreCase), now);
                _running = cached;
            }

            // The set is copied out under the lock and searched outside it. A refresh replaces the
            // whole set instead of mutating it, so a reader never sees it half built.
            names = cached.Names;
        }

        return processNames.Any(names.Contains);
    }

    private static bool KeyExists(string key)
    {
        var separator = key.IndexOf('\\');
        // A key with no backslash is treated as a bare hive, and opening an empty subkey opens the
        // hive root itself.
        var hive = separator < 0 ? key : key[..separator];
        var subKey = separator < 0 ? string.Empty : key[(separator + 1)..];
        var root = hive.ToUpperInvariant() switch
        {
            "HKCU" => Registry.CurrentUser,
            "HKLM" => Registry.LocalMachine,
            _ => throw new ArgumentException($"Unsupported registry hive in '{key}'.", nameof(key)),
        };

        try
        {
            using var opened = root.OpenSubKey(subKey);
            return opened is not null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            // A key we cannot open is not evidence we can use; the client simply goes undetected.
            return false;
        }
    }
}

[SupportedOSPlatform("windows")]
internal static class WindowsVolumeFacts
{
    /// <summary>
    /// Null when the call fails — an unreadable drive simply classifies native.
    /// </summary>
    public static DriveVolumeFacts? Read(string driveRoot)
    {
        // 261 characters is MAX_PATH plus one, room for the longest name and its terminator. The
        // capacity doubles as the size passed to the call, so the two cannot disagree.
        var label = new StringBuilder(261);
        var fileSystem = new StringBuilder(261);
        // Returns false on failure rather than throwing, so an absent or not-ready drive yields
        // null here, not an exception.
        if (!GetVolumeInformationW(driveRoot, label, label.Capacity, out var serial, out _, out _, fileSystem, fileSystem.Capacity))
        {
            return null;
        }

        return new(driveRoot, label.ToString(), fileSystem.ToString(), serial);
    }

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);
}

/// <summary>
/// HKLM sync-root registrations and their indirect-string resolution.
/// </summary>
/// <inheritdoc cref="ISyncRootRegistry"/>
[SupportedOSPlatform("windows")]
internal sealed class WindowsSyncRootRegistry : ISyncRootRegistry
{
    private const string SyncRootManager = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

    /// <summary>
    /// <c>SHLoadIndirectString</c>: expands both plain and <c>@{…}</c> indirect resource references.
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder outBuffer, int outBufferSize, nint reserved);

    public IReadOnlyList<string> RegistrationNames()
    {
        using var root = Registry.LocalMachine.OpenSubKey(SyncRootManager);
        // A machine with no SyncRootManager key has no registrations, which gives an empty list
        // rather than an error.
        return root?.GetSubKeyNames() ?? [];
    }

    public SyncRootRegistration? Read(string keyName)
    {
        using var key = Registry.LocalMachine.OpenSubKey($"{SyncRootManager}\\{keyName}");
        if (key is null)
        {
            return null;
        }

        var displayNameResource = key.GetValue("DisplayNameResource") as string;
        var accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var userSyncRoots = key.OpenSubKey("UserSyncRoots");
        if (userSyncRoots is not null)
        {
            foreach (var valueName in userSyncRoots.GetValueNames())
            {
                // Only string values are kept as mount points; values of any other type are
                // skipped. The account dictionary ignores case in its value names.
                if (userSyncRoots.GetValue(valueName) is string mountPoint)
                {
                    accounts[valueName] = mountPoint;
                }
            }
        }

        return new(keyName, displayNameResource, accounts);
    }

    public string? ResolveIndirectString(string resource)
    {
        // 512 characters is the limit for the resolved text. A longer string comes back as a
        // failure rather than being silently cut.
        var buffer = new StringBuilder(512);
        // Zero is S_OK. Any failing HRESULT yields null, so an unresolved resource never comes
        // back as an empty display name.
        return SHLoadIndirectString(resource, buffer, buffer.Capacity, 0) == 0 ? buffer.ToString() : null;
    }
}
