/*
 * Holds the string statuses for launching a security product. They use hyphens where the action
 * result codes use underscores, so the two sets cannot be swapped for each other.
 */
namespace MelteNo.Core.Models;

public static class SecurityProductLaunchStatus
{
    public const string Ok = "ok";
    public const string InvalidName = "invalid-name";
    public const string Unavailable = "unavailable";
    public const string NotRegistered = "not-registered";
    public const string Defender = "defender";
    public const string NoPath = "no-path";
    public const string NotALocalExe = "not-a-local-exe";
    public const string Missing = "missing";
    public const string Unsigned = "unsigned";
    public const string SignatureUnknown = "signature-unknown";
}
