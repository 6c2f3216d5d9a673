namespace MelteNo.Core.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// Which applications are on this device and which have a newer version available. The report
/// does not install or remove anything — an application is the user's to decide about.
/// </summary>
/// <param name="Available">False when the platform's application list could not be read, which is
/// a different fact to "there are none".</param>
/// <param name="TotalApps">The whole count, which the list below it does not carry — a report
/// that shows eight applications and is nonetheless about hundreds has to say so.</param>
/// <param name="Largest">The biggest applications by size, descending, with unmeasured ones left
/// out rather than shown as zero — an application no measurement was got for is not one that
/// takes no space.</param>
/// <param name="Updates">Applications with a newer release published, one entry per update with
/// both versions kept as the manager printed them.</param>
/// <param name="UpdatesCheckedAt">When the update list above was gathered, null when it was not.</param>
/// <param name="UpdatesChecking">True while the check is still running, which can finish after the
/// rest of the report already has.</param>
/// <param name="CheckedAt">When the inventory itself was read locally.</param>
public sealed record InstalledAppsDto(
    bool Available,
    int TotalApps,
    IReadOnlyList<InstalledApp> Largest,
    IReadOnlyList<AvailableUpdate> Updates,
    DateTimeOffset? UpdatesCheckedAt,
    bool UpdatesChecking,
    DateTimeOffset CheckedAt);
