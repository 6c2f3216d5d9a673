using System.Text.Json;

namespace MelteNo.Core.Services;

/// <summary>
/// One occurrence of a detected issue, from its start to its end.
/// </summary>
/// <param name="IssueId">Which issue.</param>
/// <param name="Kind">The kind of issue.</param>
/// <param name="Category">Its category.</param>
/// <param name="Severity">Its severity.</param>
/// <param name="Params">Parameters describing the occurrence.</param>
/// <param name="StartedAt">When it began.</param>
/// <param name="EndedAt">When it ended; null while it is still ongoing.</param>
public sealed record IssueOccurrence(
    string IssueId,
    string Kind,
    string Category,
    string Severity,
    IReadOnlyDictionary<string, JsonElement> Params,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt);
