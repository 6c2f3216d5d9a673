/*
 * Names which top process, by CPU or by memory, an anomaly is attributed to, or None.
 */
namespace MelteNo.Core.Services;

public enum AnomalyAttribution
{
    None,
    TopCpuProcess,
    TopMemoryProcess,
}
