/*
 * Immutable record that groups four maintenance signal records with the time they were collected.
 */
using System;

namespace MelteNo.Core.Models;

public sealed record MaintenanceSignalsDto(
    PowerSourceDto Power,
    RecycleBinSignalDto RecycleBin,
    BrowserCacheSignalDto BrowserCache,
    AppCrashSignalDto Crashes,
    DateTimeOffset CollectedAt);
