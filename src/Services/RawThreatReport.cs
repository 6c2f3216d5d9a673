namespace MelteNo.Core.Services;

/// <summary>Defender's detection rows and threat catalog as read, before mapping.</summary>
public sealed record RawThreatReport(
    bool DefenderAvailable,
    IReadOnlyList<RawThreatDetection> Detections,
    IReadOnlyList<RawThreat> Threats,
    string? Error);

public sealed record RawThreatDetection(ulong ThreatId, DateTimeOffset? DetectedAt, int? StatusId);

public sealed record RawThreat(ulong ThreatId, string? ThreatName, int? SeverityId, bool? IsActive);
