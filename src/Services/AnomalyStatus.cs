/*
 * Two anomaly states; Active is the default zero value and Resolved the other.
 */
namespace MelteNo.Core.Services;

public enum AnomalyStatus
{
    Active,
    Resolved,
}
