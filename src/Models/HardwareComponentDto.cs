/*
 * Immutable record that describes one hardware component: its identity, its status, free-form
 * details and flags, repair information and whether it needs replacement.
 */
using System;
using System.Collections.Generic;

namespace MelteNo.Core.Models;

/// <summary>
/// Record equality compares Details and Flags by reference, not by their contents.
/// </summary>
public sealed record HardwareComponentDto(
    string Id,
    string Category,
    string Name,
    string Model,
    string Manufacturer,
    string Status,
    IReadOnlyDictionary<string, string> Details,
    IReadOnlyList<string> Flags,
    string RepairVideoUrl,
    string RepairGuideTitle,
    string RepairDifficulty,
    string EstimatedReplacementCost,
    bool RequiresReplacement,
    DateTimeOffset LastChecked);
