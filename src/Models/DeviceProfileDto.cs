/*
 * Immutable record that bundles one device's identity strings, its scan time, its list of
 * component records and a health summary.
 */
using System;
using System.Collections.Generic;

namespace MelteNo.Core.Models;

/// <summary>
/// ComponentsNeedingReplacement is passed in as given and is not counted from Components.
/// </summary>
public sealed record DeviceProfileDto(
    string DeviceModel,
    string DeviceType,
    string Manufacturer,
    string SerialNumber,
    string Os,
    string BiosVersion,
    DateTimeOffset LastScan,
    IReadOnlyList<HardwareComponentDto> Components,
    string OverallHealth,
    int ComponentsNeedingReplacement);
