/*
 * String tags marking whether an estimate assumes continuous use or observed usage.
 */
namespace MelteNo.Core.Services;

public static class EstimateBasis
{
    public const string ContinuousUse = "continuous";
    public const string ObservedUsage = "observed";
}
