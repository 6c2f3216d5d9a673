namespace MelteNo.Core.Services;

/// <summary>How often the enrolled device checks in with the service.</summary>
public sealed class CheckInOptions
{
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(60);
}
