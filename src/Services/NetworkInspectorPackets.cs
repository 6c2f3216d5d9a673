/*
 * Two data records: packet counts, and a health status with flags and optional error rate.
 */
namespace MelteNo.Core.Services;

public sealed record NetworkPacketStatistics(
    long TotalPackets,
    long ErrorOrDiscardedPackets);

public sealed record NetworkHealthAssessment(
    string Status,
    IReadOnlyList<string> Flags,
    int? PacketErrorRateBasisPoints);
