using System.Net;
using System.Net.Sockets;

namespace MelteNo.Core.Services;

/// <summary>
/// Where a connection's peer lives, in the words NetworkConnectionDto.Scope carries: "loopback"
/// (this machine), "lan" (private, link-local or shared address space: the local network),
/// "internet" (routable: the only scope that gets a host name, a country, and the classifier's
/// internet rules) and "none" (no peer: a wildcard or a multicast/broadcast group).
/// </summary>
public static class AddressScope
{
    public static string Classify(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();

        if (IPAddress.IsLoopback(address)) return "loopback";

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] switch
            {
                0 => "none",                                  // 0.0.0.0/8: unspecified
                >= 224 => "none",                             // multicast, reserved, broadcast
                10 => "lan",
                172 when b[1] is >= 16 and <= 31 => "lan",
                192 when b[1] == 168 => "lan",
                169 when b[1] == 254 => "lan",                // link-local (APIPA)
                100 when b[1] is >= 64 and <= 127 => "lan",   // carrier-grade NAT, never routed
                _ => "internet",
            };
        }

        if (address.Equals(IPAddress.IPv6Any) || address.IsIPv6Multicast) return "none";
        // fc00::/7 unique-local, plus link- and site-local.
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal) return "lan";
        return "internet";
    }
}
