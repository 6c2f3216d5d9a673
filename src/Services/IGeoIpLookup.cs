/*
 * Contract that maps one IP address to a geolocation result.
 */
using System.Net;

namespace MelteNo.Core.Services;

public interface IGeoIpLookup
{
    GeoResult Lookup(IPAddress address);
}
