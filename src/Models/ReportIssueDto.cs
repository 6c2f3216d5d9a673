using System.Text.Json;

namespace MelteNo.Core.Models;

/// <summary>
/// One issue entry of the agent report. Kind, category and severity travel
/// as strings; extra values sit in <see cref="Params"/>.
/// </summary>
public sealed record ReportIssueDto(
    string Id,
    string Kind,
    string Category,
    string Severity,
    IReadOnlyDictionary<string, JsonElement> Params,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt);
