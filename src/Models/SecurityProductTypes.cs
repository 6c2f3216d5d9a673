/*
 * Lowercase string constants naming the three security product categories.
 */
namespace MelteNo.Core.Models;

public static class SecurityProductTypes
{
    public const string Antivirus = "antivirus";
    public const string AntiSpyware = "antispyware";
    public const string Firewall = "firewall";
}
