/*
 * Three ordered severity levels; as enum values Low is 0 and High is 2.
 */
namespace MelteNo.Core.Services;

public enum AnomalySeverity
{
    Low,
    Medium,
    High,
}
