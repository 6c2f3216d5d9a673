/*
 * Bundles one adapter's packet counters with an availability flag and message.
 */
namespace MelteNo.Core.Services;

public sealed record NetworkPacketStatisticsReadResult(
    NetworkPacketStatistics? Statistics,
    bool Available,
    string? Message);
