/*
 * Network adapter categories; Other covers any adapter that is not Wi-Fi, Ethernet or VPN.
 */
namespace MelteNo.Core.Services;

public enum AdapterKind
{
    Wifi,
    Ethernet,
    Vpn,
    Other,
}
