using System.Text.Json.Serialization;

namespace MelteNo.Core.Models;

/// <summary>
/// Shape of the check-in payload returned by the service. Only the fields the
/// agent actually reads are here; everything else in that payload is ignored,
/// not modelled.
///
/// OrganizationName is the organization's display name, so an agent that is
/// linked to one can name it instead of only saying the device is linked.
///
/// AcknowledgedAnomalies and RejectedAnomalies are the open titles of the
/// findings the signed-in person has flagged on this machine.
/// </summary>
public sealed record CheckInApiResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("last_seen")] DateTimeOffset LastSeen,
    [property: JsonPropertyName("organization_id")] string? OrganizationId,
    [property: JsonPropertyName("organization_name")] string? OrganizationName,
    [property: JsonPropertyName("acknowledged_anomalies")] IReadOnlyList<string>? AcknowledgedAnomalies = null,
    [property: JsonPropertyName("rejected_anomalies")] IReadOnlyList<string>? RejectedAnomalies = null);

/// <summary>
/// Agent-facing feedback request. DTO only, so the wire shape is testable
/// without anything standing behind it.
/// </summary>
public sealed record FeedbackApiRequest(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("source")] string? Source,
    [property: JsonPropertyName("contact_email")] string? ContactEmail,
    [property: JsonPropertyName("rating")] string? Rating,
    [property: JsonPropertyName("contact_opt_in")] bool MayContact);

/// <summary>
/// The minimal acknowledgement of a feedback POST.
/// </summary>
public sealed record FeedbackApiResponse(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// Outcome of starting a dictation session: the session id on success, or a
/// stable error code in <see cref="Error"/> when no session was started.
/// </summary>
public sealed record DictationStartResult(bool Ok, string? SessionId, string? Error);

/// <summary>
/// Outcome of stopping a dictation session: the resulting text or a stable
/// error code.
/// </summary>
public sealed record DictationStopResult(bool Ok, string? SessionId, string? Text, string? Error);

/// <summary>
/// Outcome of one streamed event: its kind and, where there is one, its text.
/// </summary>
public sealed record DictationEvent(string Kind, string? Text);
