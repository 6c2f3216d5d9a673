using System.Security.Cryptography;
using System.Text.Json;
using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

/// <summary>
/// The enrolled device's identity, secret included, kept whole in the system's secret store.
/// Windows and macOS always use their own store; <paramref name="secrets"/> serves only a system
/// that has none. The identity is cached, since the AI relay loads it on every request.
/// </summary>
public sealed class DeviceIdentityStore(IDeviceSecretStore? secrets = null)
{
    private readonly IDeviceSecretStore? _secrets =
        OperatingSystem.IsWindows() ? new WindowsDeviceSecretStore()
        : OperatingSystem.IsMacOS() ? new MacDeviceSecretStore()
        : secrets;
    private readonly object _gate = new();
    private (DeviceIdentity? Identity, bool Loaded) _cache;

    /// <summary>Null when the device is not enrolled or its stored identity cannot be read.</summary>
    public DeviceIdentity? Load()
    {
        lock (_gate)
        {
            if (!_cache.Loaded)
                _cache = (Read(), true);
            return _cache.Identity;
        }
    }

    /// <exception cref="IOException">No secret store here, or the store refused the write.</exception>
    public void Save(DeviceIdentity identity)
    {
        lock (_gate)
        {
            if (_secrets is null)
                throw new IOException("This system has no store for the device credential.");
            _secrets.Write(JsonSerializer.SerializeToUtf8Bytes(identity));
            _cache = (identity, true);
        }
    }

    public void Delete()
    {
        lock (_gate)
        {
            _secrets?.Delete();
            _cache = (null, true);
        }
    }

    private DeviceIdentity? Read()
    {
        try
        {
            var bytes = _secrets?.Read();
            return bytes is null ? null : JsonSerializer.Deserialize<DeviceIdentity>(bytes);
        }
        // An unreadable or undecryptable item reads as not enrolled; enrolling again replaces it.
        catch (Exception ex) when (ex is JsonException or CryptographicException or IOException)
        {
            return null;
        }
    }
}
