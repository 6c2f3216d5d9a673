/*
 * Four lowercase verdict strings, from protected through unknown, compared by exact value.
 */
namespace MelteNo.Core.Models;

public static class SecurityVerdicts
{
    public const string Protected = "protected";
    public const string Degraded = "degraded";
    public const string Unprotected = "unprotected";
    public const string Unknown = "unknown";
}
